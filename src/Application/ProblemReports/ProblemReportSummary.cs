using System;

namespace InvoiceAI.Application.ProblemReports
{
    /// <summary>
    /// Краткое описание ошибки для предлагаемого в ней обращения.
    ///
    /// Только первая строка и обрезанная длина — не весь текст и не стек.
    /// </summary>
    public static class ProblemReportSummary
    {
        /// <summary>Длиннее — окно об ошибке превращается в протокол строкой.</summary>
        public const int MaxLength = 300;

        public static string Of(string where, Exception exception)
        {
            var location = (where ?? "").Trim();
            // Only the exception type's full name and the first line of its message are kept; the
            // stack and inner exceptions are left out.
            var error = exception == null ? "" : exception.GetType().FullName + ": " + FirstLine(exception.Message);
            // The separator appears only when both parts are present.
            var combined = location.Length > 0 && error.Length > 0 ? location + " - " + error : location + error;
            // The text is cut at 300 characters, possibly in the middle of a word.
            return combined.Substring(0, Math.Min(combined.Length, MaxLength));
        }

        private static string FirstLine(string message)
        {
            var text = (message ?? "").Trim();
            var end = text.IndexOfAny(new[] { '\r', '\n' });
            return end < 0 ? text : text.Substring(0, end).TrimEnd();
        }
    }
}
