/*
 * Turns an invoice's corrections and skipped-line notes into a text block for the clerk, and
 * filters notes by fragments of localized templates. Build makes one block per list, with a
 * heading and a bullet per note, and each note is passed through
 * UserFacingError.FormatRecognitionNote. NoticeFilters takes one fragment from each language's
 * version of a template, either the text after "{0}" or the text between "{1}" and "{2}". It then
 * drops every note that ends with, or contains, any of those fragments.
 */
using InvoiceAI.Domain;
using InvoiceAI.Localization;
using System.Collections.Generic;
using System.Linq;

namespace InvoiceAI.Application.Recognition
{
    /// <summary>
    /// Builds the recognition-notes block shown after a recognized invoice.
    /// <c>Corrections</c> and <c>SkippedLines</c> each get a heading and one bullet per note,
    /// every note formatted for the clerk first.
    /// </summary>
    public static class InvoiceWarningsFormatter
    {
        public static string Build(ParsedInvoice invoice)
        {
            // Empty blocks are removed before joining, so an invoice with no notes gives an empty
            // string and a lone skipped-lines block has no blank line before it.
            var formattedBlocks = new[]
            {
                BuildBlock(Strings.Get("Warnings_CorrectionsHeading"), invoice.Corrections),
                BuildBlock(Strings.Get("Warnings_SkippedHeading"), invoice.SkippedLines)
            }.Where(text => !string.IsNullOrEmpty(text));

            return string.Join(
                System.Environment.NewLine + System.Environment.NewLine,
                formattedBlocks);
        }

        private static string BuildBlock(string heading, IEnumerable<string> values)
        {
            // A null list, or one holding only blank notes, returns an empty string, so its
            // heading is not shown either.
            var lines = values?.Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
            if (lines == null || lines.Count == 0)
            {
                return "";
            }

            var bullets = lines.Select(value => "• " + UserFacingError.FormatRecognitionNote(value));
            return heading + System.Environment.NewLine + string.Join(System.Environment.NewLine, bullets);
        }
    }

    /// <summary>
    /// Filters recognition notes by the ending or the marked part of a localized template, in
    /// every language the template exists in.
    /// </summary>
    public static class NoticeFilters
    {
        public static IReadOnlyList<string> Endings(string key) =>
            Strings.InEveryLanguage(key).Select(EndingOf).ToList();

        public static IReadOnlyList<string> Markers(string key) =>
            Strings.InEveryLanguage(key).Select(MarkerOf).ToList();

        public static string EndingOf(string template)
        {
            var position = template.IndexOf("{0}", System.StringComparison.Ordinal);
            // For "Line {0} skipped" this returns " skipped"; a template without "{0}" is used
            // whole.
            return position < 0 ? template : template.Substring(position + 3);
        }

        public static string MarkerOf(string template)
        {
            var start = template.IndexOf("{1}", System.StringComparison.Ordinal);
            var end = template.IndexOf("{2}", System.StringComparison.Ordinal);
            // For "a {1}b{2} c" this returns "b"; a missing "{1}", or a "{2}" not after it, gives
            // back the whole template.
            return start < 0 || end <= start ? template : template.Substring(start + 3, end - start - 3);
        }

        public static List<string> WithoutEndings(IEnumerable<string> corrections, IEnumerable<string> endings)
        {
            var variants = endings.ToList();
            // The comparison is ordinal, and a note is removed if any single language variant
            // matches its end.
            return corrections
                .Where(text => !variants.Any(ending => text.EndsWith(ending, System.StringComparison.Ordinal)))
                .ToList();
        }

        public static List<string> WithoutMarkers(IEnumerable<string> corrections, IEnumerable<string> markers)
        {
            var variants = markers.ToList();
            return corrections
                .Where(text => !variants.Any(marker => text.Contains(marker)))
                .ToList();
        }
    }
}
