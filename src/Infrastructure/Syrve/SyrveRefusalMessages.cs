using InvoiceAI.Localization;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// What an integration user is told when Syrve refuses a request. Each refusal is worded in this one
    /// place, and the wording can be checked without a live server.
    /// </summary>
    internal static class SyrveRefusalMessages
    {
        public static string Describe(SyrveServerApiException error)
        {
            switch (error.StatusCode)
            {
                // 0 means no HTTP response came back: the server could not be reached or the
                // request timed out.
                case 0:
                    return Strings.Get("Supplier_SessionUnconfirmed");

                case 403:
                    return Strings.Get("Supplier_SessionForbidden");

                // These statuses can mean either a taken name or some other rejection, so the
                // detail text decides which.
                case 400:
                case 409:
                case 422:
                    return IsNameConflict(error)
                        ? Strings.Get("Supplier_SessionNameConflict")
                        : Strings.Get("Supplier_SessionRejected");

                // Any other status, 401, 404 and 5xx included, is worded as a temporary failure.
                default:
                    return Strings.Get("Supplier_SessionTemporary");
            }
        }

        private static bool IsNameConflict(SyrveServerApiException error)
        {
            // The server's refusal text is matched by its words to tell a taken name apart from other rejections.
            var detail = (error.Detail ?? "").ToLowerInvariant();
            // Word stems are matched so that inflected forms also hit. Both a name word and an
            // already-exists word must appear, and a null detail never counts as a conflict.
            var mentionsName = detail.Contains("имя") || detail.Contains("назв") || detail.Contains("name");
            var saysTaken = detail.Contains("существ") || detail.Contains("існу")
                            || detail.Contains("already exist") || detail.Contains("duplicate");
            return mentionsName && saysTaken;
        }
    }
}
