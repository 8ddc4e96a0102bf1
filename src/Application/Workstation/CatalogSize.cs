using System;
using System.Collections.Generic;
using System.Linq;

namespace InvoiceAI.Application.Workstation
{
    /// <summary>How big the working copy of the catalogue is: the products, a
    /// count by product type and how long loading took. <see cref="ByType"/> can
    /// be short of the total, as blank types are not counted.</summary>
    public sealed class CatalogSize
    {
        public CatalogSize(int products, IReadOnlyDictionary<string, int> byType, int loadMilliseconds)
        {
            Products = products;
            ByType = byType;
            LoadMilliseconds = loadMilliseconds;
        }

        public int Products { get; }
        public IReadOnlyDictionary<string, int> ByType { get; }
        public int LoadMilliseconds { get; }

        public static CatalogSize From(int products, IEnumerable<string> productTypes, long elapsedMilliseconds)
        {
            // Blank or whitespace-only types are skipped, so the counts can sum to less than the
            // product total. Types are compared ordinally, so "Beer" and "beer" are counted apart.
            var byType = productTypes
                .Where(type => !string.IsNullOrWhiteSpace(type))
                .GroupBy(type => type, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
            // The elapsed time is clamped into int range: a negative reading becomes 0, and
            // 3,000,000,000 ms becomes 2,147,483,647.
            return new CatalogSize(products, byType, (int)Math.Min(Math.Max(elapsedMilliseconds, 0), int.MaxValue));
        }
    }
}
