using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace InvoiceAI.Application.Packaging
{
    /// <summary>
    /// A weight or volume written into a product name: «300 гр», «Олія 0.9 л»,
    /// «Молоко 9%, пак 1л».
    ///
    /// This is the last resort in <see cref="PackageResolver"/>: the size the
    /// supplier packed to, brought to its family's canonical scale. A number
    /// without a unit letter after it is not a size.
    /// </summary>
    public static class PackageSizeNameParser
    {
        // A dot or a comma is a decimal separator ("1,5 л"); the unit is
        // captured as written and UnitFamilies decides its family and scale.
        static readonly Regex Pattern = new Regex(
            @"(?<value>\d+(?:[.,]\d+)?)\s*(?<unit>кг|kg|гр|gr|мл|ml|л|l|г|g)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The last size tag in the name, in the family's canonical scale:
        /// «Кефір 2,5-3,2%, пак 750г» is 0.75 of a weight.
        /// </summary>
        public static bool TryParse(string name, out decimal canonicalValue, out UnitFamily family)
        {
            canonicalValue = 0;
            family = UnitFamily.Unknown;
            if (string.IsNullOrWhiteSpace(name))
                return false;

            // Only the last size counts: in «Кефір 2,5-3,2%, пак 750г» the percentages carry no
            // unit letter, and 750г wins.
            var match = Pattern.Matches(name).Cast<Match>().LastOrDefault();
            if (match == null)
                return false;

            // The comma becomes a dot so that the invariant culture reads «1,5» as 1.5. A size of
            // zero is rejected.
            if (!decimal.TryParse(match.Groups["value"].Value.Replace(',', '.'), NumberStyles.Number,
                    CultureInfo.InvariantCulture, out var raw) || raw <= 0)
                return false;

            var unit = match.Groups["unit"].Value;
            family = UnitFamilies.Normalize(unit);
            // 750 г times 0.001 is 0.75 of a kilogram.
            canonicalValue = raw * UnitFamilies.CanonicalScale(unit);
            return true;
        }
    }
}
