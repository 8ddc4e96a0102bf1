/*
 * Classifies unit spellings as weight or volume by substring tests on a trimmed lower-case token.
 * It also gives each unit's size relative to kg or l, so PackageResolver can turn a canonical size
 * into catalog units.
 */
using System;

namespace InvoiceAI.Application.Packaging
{
    // Сводит написания единиц к измерению (вес или объем) и канонической шкале.
    public static class UnitFamilies
    {
        public static UnitFamily Normalize(string unit)
        {
            string normalized = NormalizeToken(unit);
            if (normalized.Length == 0) return UnitFamily.Unknown;

            // A bare "г" is matched only exactly and "гр" only as a prefix, so a unit that merely
            // contains "г" elsewhere does not count as weight.
            if (normalized.Contains("кг") || normalized == "г" || normalized.StartsWith("гр")
                || normalized.Contains("грам") || normalized.Contains("ілограм") || normalized.Contains("илограм"))
            {
                return UnitFamily.Weight;
            }

            // Likewise, "л" matches only exactly or as "л."; millilitres fall in the same family
            // as litres.
            if (normalized.Contains("мл") || normalized == "л" || normalized.StartsWith("л.")
                || normalized.Contains("лтр") || normalized.Contains("літр") || normalized.Contains("литр"))
            {
                return UnitFamily.Volume;
            }

            return UnitFamily.Unknown;
        }

        public static string CanonicalUnitName(UnitFamily family)
        {
            switch (family)
            {
                case UnitFamily.Weight: return "кг";
                case UnitFamily.Volume: return "л";
                default: return null;
            }
        }

        // Доля канонической единицы (кг или л), которую составляет одна указанная единица.
        public static decimal CanonicalScale(string unit)
        {
            string normalized = NormalizeToken(unit);
            // Empty or unrecognized units scale by 1, which leaves a canonical size unchanged.
            if (normalized.Length == 0) return 1m;
            // Kilogram spellings are tested before "грам", which they also contain; otherwise a
            // kilogram would scale as 0.001.
            if (normalized.Contains("кг") || normalized.Contains("ілограм") || normalized.Contains("илограм")) return 1m;
            if (normalized == "г" || normalized.StartsWith("гр") || normalized.Contains("грам")) return 0.001m;
            if (normalized == "л" || normalized.StartsWith("л.") || normalized.Contains("літр") || normalized.Contains("литр")) return 1m;
            if (normalized.Contains("мл")) return 0.001m;
            return 1m;
        }

        private static string NormalizeToken(string unit)
        {
            return string.IsNullOrWhiteSpace(unit) ? "" : unit.Trim().ToLowerInvariant();
        }
    }
}
