using System;
using System.Text.RegularExpressions;
using InvoiceAI.Localization;

namespace InvoiceAI.Application
{
    // Turns machine text into the sentence an operator should read. A message
    // that is only a bare .NET exception type ("System.Xml.XmlException") is
    // replaced by the caller's own caption, because an operator cannot act on
    // it. Anything else is shown as it was.
    internal static class UserFacingError
    {
        /// <summary>
        /// Matches a dotted name at the start, followed by a colon, a space or the end. Both
        /// "System.Xml.XmlException: bad" and "System.IO.IOException" match, and so does any
        /// message that begins with a dotted word.
        /// </summary>
        private static readonly Regex TechnicalType = new Regex(@"^(?:[A-Za-z_][A-Za-z0-9_]*\.)+[A-Za-z_][A-Za-z0-9_]*(?::|\s|$)", RegexOptions.Compiled);

        // An HTTP status on its own is technical: the operator is shown a
        // sentence for the kind of failure instead.
        private static readonly Regex TechnicalHttpStatus = new Regex(@"\bHTTP\s+\d{3}\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static string Describe(Exception exception, string fallback)
        {
            // A null exception gives the fallback.
            return Describe(exception == null ? null : exception.Message, fallback);
        }

        public static string Describe(string detail, string fallback)
        {
            string message = (detail ?? string.Empty).Trim();
            // An empty or all-blank message also gives the fallback.
            if (message.Length == 0 || TechnicalType.IsMatch(message) || TechnicalHttpStatus.IsMatch(message))
            {
                return fallback;
            }
            return message;
        }

        // The sentence the operator is shown about a finding the recognition
        // returned. A correction written as `Row <n>: handwritten <value>` is
        // turned into a translated sentence; any other mention of handwriting
        // gets a generic sentence; the rest goes through `Describe`.
        public static string FormatRecognitionNote(string detail)
        {
            string message = (detail ?? string.Empty).Trim();
            if (message.Length == 0)
            {
                return Strings.Get("Recognition_NeedsReviewGeneric");
            }

            // "Row 4: handwritten 12" gives row 4 and value 12. The value is the rest of the line
            // and must hold at least one character.
            Match corrected = HandwrittenCorrection.Match(message);
            if (corrected.Success)
            {
                return Strings.Format(
                    "Recognition_HandwrittenCorrection",
                    corrected.Groups["row"].Value,
                    corrected.Groups["value"].Value);
            }

            // Any other handwritten wording falls back to the generic,
            // translated sentence rather than exposing the source wording.
            if (message.IndexOf("handwritten", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Matches "handwritten" anywhere in the message, in any case.
                return Strings.Get("Recognition_HandwrittenGeneric");
            }

            return Describe(message, Strings.Get("Recognition_NeedsReviewGeneric"));
        }

        private static readonly Regex HandwrittenCorrection =
            new Regex(@"^Row\s+(?<row>\d+)\s*:\s*handwritten\s*(?<value>.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
