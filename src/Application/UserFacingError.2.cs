/*
 * Screens text before it is shown to people. Describe returns the trimmed text unless it is empty,
 * starts with a dotted type-like name, or contains an HTTP status phrase; in those cases it
 * returns the caller's fallback. FormatRecognitionNote first rewrites handwriting notes into
 * localized messages, then screens the rest the same way.
 */
using System;
using System.Text.RegularExpressions;

namespace InvoiceAI.Application
{
    /// <summary>
    /// Converts technical exception text into messages that are useful to people.
    /// Raw .NET type names and HTTP status texts are replaced by the fallback.
    /// </summary>
    internal static class UserFacingError
    {
        /// <summary>
        /// Matches text that starts with two or more dot-separated identifiers followed by a colon,
        /// whitespace or the end, as in "System.IO.IOException: ...". A single word such as
        /// "Timeout:" does not match.
        /// </summary>
        private static readonly Regex TechnicalType =
            new Regex(@"^(?:[A-Za-z_][A-Za-z0-9_]*\.)+[A-Za-z_][A-Za-z0-9_]*(?::|\s|$)",
                RegexOptions.Compiled);

        /// <summary>
        /// Matches "HTTP" and a three-digit code anywhere in the text, in any letter case, as in
        /// "http 500".
        /// </summary>
        private static readonly Regex TechnicalHttpStatus =
            new Regex(@"\bHTTP\s+\d{3}\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex HandwrittenCorrection =
            new Regex(@"^Row\s+(?<row>\d+)\s*:\s*handwritten\s*(?<value>.+)$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static string Describe(Exception exception, string fallback)
        {
            return Describe(exception?.Message, fallback);
        }

        public static string Describe(string detail, string fallback)
        {
            string value = (detail ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(value) ||
                TechnicalType.IsMatch(value) ||
                TechnicalHttpStatus.IsMatch(value))
                return fallback;
            return value;
        }

        public static string FormatRecognitionNote(string detail)
        {
            string value = (detail ?? string.Empty).Trim();
            string generic = Localization.Strings.Get("Recognition_NeedsReviewGeneric");
            if (string.IsNullOrEmpty(value))
                return generic;

            // "Row 3: handwritten 12" gives row "3" and value "12". A note that mentions
            // handwriting in any other shape falls through to the generic handwritten message
            // below.
            Match correction = HandwrittenCorrection.Match(value);
            if (correction.Success)
                return Localization.Strings.Format("Recognition_HandwrittenCorrection",
                    correction.Groups["row"].Value,
                    correction.Groups["value"].Value);

            if (value.IndexOf("handwritten", StringComparison.OrdinalIgnoreCase) >= 0)
                return Localization.Strings.Get("Recognition_HandwrittenGeneric");

            // Every other note is screened by Describe, with the generic review message as the
            // fallback.
            return Describe(value, generic);
        }
    }
}
