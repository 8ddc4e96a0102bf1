/*
 * Turns an invoice's correction and skipped-line notes into one display text. Each block gets a
 * localized heading, and every non-blank note in it becomes a bullet reworded by
 * UserFacingError.FormatRecognitionNote. The two blocks are separated by a blank line, and a block
 * with no notes is left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Recognition
{
    /// <summary>
    /// Prepares OCR correction/skip audit entries for display.
    /// </summary>
    public static class InvoiceWarningsFormatter
    {
        public static string Build(ParsedInvoice invoice)
        {
            IEnumerable<string> sections = new[]
            {
                BuildBlock(Localization.Strings.Get("Warnings_CorrectionsHeading"),
                    invoice.Corrections),
                BuildBlock(Localization.Strings.Get("Warnings_SkippedHeading"),
                    invoice.SkippedLines)
            }.Where(text => !string.IsNullOrEmpty(text));

            return string.Join(Environment.NewLine + Environment.NewLine, sections);
        }

        private static string BuildBlock(string heading, IEnumerable<string> values)
        {
            // A null list and a list holding only blank entries both give an empty block, which
            // Build then drops, so an invoice with no notes yields an empty string.
            var cleaned = values?.Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
            if (cleaned == null || cleaned.Count == 0)
                return "";

            return heading + Environment.NewLine +
                string.Join(Environment.NewLine, cleaned.Select(value =>
                    "• " + UserFacingError.FormatRecognitionNote(value)));
        }
    }
}
