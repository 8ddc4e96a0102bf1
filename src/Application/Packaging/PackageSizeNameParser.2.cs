/*
 * Finds the last size-with-unit in a product name, converts it to kilograms or litres and reports
 * which dimension it belongs to; PackageResolver uses this to guess a package ratio.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace InvoiceAI.Application.Packaging
{
    // Извлекает из наименования последний указанный размер (кг, г, гр, л, мл).
    public static class PackageSizeNameParser
    {
        /// <summary>
        /// \b requires a non-letter after the unit, so "250мл" and "1,5 л" match but "5 грамм" does
        /// not.
        /// </summary>
        private static readonly Regex Pattern = new Regex(
            @"(?<value>\d+(?:[.,]\d+)?)\s*(?<unit>кг|гр|мл|л|г)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Возвращает размер в канонической единице (кг или л) и его измерение.
        public static bool TryParse(string name, out decimal canonicalValue, out UnitFamily family)
        {
            canonicalValue = 0m;
            family = UnitFamily.Unknown;
            if (string.IsNullOrWhiteSpace(name)) return false;

            // When several sizes appear, the last one is used; for example, "1л 0,5л" yields 0.5.
            Match last = Pattern.Matches(name).Cast<Match>().LastOrDefault();
            if (last == null) return false;

            // A decimal comma is turned into a point so that "0,5" and "0.5" both parse; zero
            // sizes are rejected.
            if (!decimal.TryParse(
                    last.Groups["value"].Value.Replace(',', '.'),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out decimal value) || value <= 0m)
            {
                return false;
            }

            switch (last.Groups["unit"].Value.ToLowerInvariant())
            {
                case "кг":
                    family = UnitFamily.Weight;
                    canonicalValue = value;
                    return true;
                // Grams and millilitres are divided by 1000, so 250г becomes 0.25 kg.
                case "г":
                case "гр":
                    family = UnitFamily.Weight;
                    canonicalValue = value / 1000m;
                    return true;
                case "л":
                    family = UnitFamily.Volume;
                    canonicalValue = value;
                    return true;
                case "мл":
                    family = UnitFamily.Volume;
                    canonicalValue = value / 1000m;
                    return true;
                default:
                    return false;
            }
        }
    }
}
