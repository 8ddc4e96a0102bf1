using System;

namespace InvoiceAI.Application.Packaging
{
    /// <summary>
    /// Whether two units are the same kind of measure, and the scale that
    /// brings a unit to its family's canonical one.
    ///
    /// «гр» is a weight and «кг» is a weight; 1 000 гр is 1 кг.
    /// </summary>
    public static class UnitFamilies
    {
        /// <summary>
        /// Latin spellings count only as whole tokens after NormalizeToken; the lists include mixed
        /// Cyrillic and Latin spellings.
        /// </summary>
        static readonly string[] Kilograms = { "kg", "kgs", "kг", "кg" };
        static readonly string[] Grams = { "g", "gr", "gm", "gms", "grm" };
        static readonly string[] Litres = { "l", "lt", "ltr", "ltrs" };
        static readonly string[] Millilitres = { "ml", "mls", "mltr" };

        static bool IsKilograms(string token)
        {
            // Substring tests also accept inflected and dotted forms such as «кілограмів».
            return token.Contains("кг") ||
                   token.Contains("ілограм") ||
                   token.Contains("илограм") ||
                   token.StartsWith("kilogram", StringComparison.Ordinal) ||
                   Array.IndexOf(Kilograms, token) >= 0;
        }

        // A lone «г» is grams; so is anything starting with «гр», except «грн»,
        // the hryvnia.
        static bool IsGrams(string token)
        {
            return token == "г" ||
                   (token.StartsWith("гр", StringComparison.Ordinal) && !token.StartsWith("грн", StringComparison.Ordinal)) ||
                   token.StartsWith("gram", StringComparison.Ordinal) ||
                   Array.IndexOf(Grams, token) >= 0;
        }

        static bool IsMillilitres(string token)
        {
            // «мілілітр» and «миллилитр» also contain «літр» or «литр», so IsLitres is true for
            // them as well. CanonicalScale asks IsMillilitres, so their scale stays 1/1000.
            return token.Contains("мл") ||
                   token.Contains("мілілітр") ||
                   token.Contains("миллилитр") ||
                   token.StartsWith("millilit", StringComparison.Ordinal) ||
                   Array.IndexOf(Millilitres, token) >= 0;
        }

        // A lone «л» is litres; longer spellings are matched by their stem.
        static bool IsLitres(string token)
        {
            return token == "л" ||
                   token.Contains("лтр") ||
                   token.Contains("літр") ||
                   token.Contains("литр") ||
                   token.StartsWith("liter", StringComparison.Ordinal) ||
                   token.StartsWith("litr", StringComparison.Ordinal) ||
                   Array.IndexOf(Litres, token) >= 0;
        }

        public static UnitFamily Normalize(string unit)
        {
            var token = NormalizeToken(unit);
            // Only the family matters here, so kilograms and grams need no order between them.
            if (IsKilograms(token) || IsGrams(token))
                return UnitFamily.Weight;
            if (IsMillilitres(token) || IsLitres(token))
                return UnitFamily.Volume;
            return UnitFamily.Unknown;
        }

        /// <summary>
        /// The unit a family is measured in: weight in kilograms, volume in
        /// litres. Null for <see cref="UnitFamily.Unknown"/>.
        /// </summary>
        public static string CanonicalUnitName(UnitFamily family)
        {
            switch (family)
            {
                case UnitFamily.Weight:
                    return "кг";
                case UnitFamily.Volume:
                    return "л";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Multiplier that brings a unit up to its family's canonical scale.
        /// «2 623 гр» is 2,623 кг, so the multiplier is 1/1000; for «кг», «л»
        /// and «шт» it is 1.
        /// </summary>
        public static decimal CanonicalScale(string unit)
        {
            var token = NormalizeToken(unit);
            // Every other unit, including Unknown ones and null, gets 1, so the scale is never
            // zero.
            if (IsGrams(token) || IsMillilitres(token))
                return 1m / 1000m;
            return 1m;
        }

        static string NormalizeToken(string unit)
        {
            if (string.IsNullOrWhiteSpace(unit))
                return string.Empty;
            // Case and trailing dots go: «Гр.» and «гр» are the same token.
            return unit.Trim().ToLowerInvariant().TrimEnd('.', ' ');
        }
    }
}
