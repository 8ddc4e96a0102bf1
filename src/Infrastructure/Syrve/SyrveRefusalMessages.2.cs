using InvoiceAI.Localization;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// Turns a transport failure from the supplier-session gate into the
    /// operator-facing stop reason. Kept apart from the transport client so
    /// the wording and the gating decision are testable without an HTTP
    /// layer.
    /// </summary>
    internal static class SyrveRefusalMessages
    {
        /// <summary>
        /// Status 0 means no HTTP answer was received (unreachable or timeout), so the session
        /// could not be confirmed.
        /// </summary>
        public static string Describe(SyrveServerApiException error)
        {
            switch (error.StatusCode)
            {
                case 0:
                    return Strings.Get("Supplier_SessionUnconfirmed");
                case 403:
                    return Strings.Get("Supplier_SessionForbidden");
                case 400:
                case 409:
                case 422:
                    // Client-error statuses are split into a name clash and any other rejection;
                    // all other statuses are reported as temporary.
                    return IsNameConflict(error)
                        ? Strings.Get("Supplier_SessionNameConflict")
                        : Strings.Get("Supplier_SessionRejected");
                default:
                    return Strings.Get("Supplier_SessionTemporary");
            }
        }

        // The anonymous admission answers a taken name with 409 today. The
        // server text of the error is heterogeneous (validation errors carry
        // path/message objects), so the conflict wording is recognised in
        // whatever text the endpoint produced before falling back to the
        // generic rejection message.
        private static bool IsNameConflict(SyrveServerApiException error)
        {
            // A null detail counts as empty, which never matches, so the generic rejection is
            // used. Both a name word and a conflict word must appear.
            var text = (error.Detail ?? "").ToLowerInvariant();
            var mentionsName = text.Contains("имя") || text.Contains("назв") || text.Contains("name");
            var mentionsConflict = text.Contains("существ") || text.Contains("існу")
                || text.Contains("already exist") || text.Contains("duplicate");
            return mentionsName && mentionsConflict;
        }
    }
}
