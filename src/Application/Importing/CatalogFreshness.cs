using System;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Importing
{
    /// <summary>Decides whether a loaded matcher catalog may still be reused.</summary>
    public static class CatalogFreshness
    {
        /// <summary>
        /// The catalog is reusable only while it is both recent and was loaded for the same
        /// product universe.  Switching between goods and excise-paper documents must replace it.
        /// </summary>
        public static bool IsStale(
            DateTime? loadedAtUtc,
            CatalogProductTypes loadedTypes,
            CatalogProductTypes wantedTypes,
            DateTime nowUtc,
            TimeSpan freshFor)
        {
            // A missing load time counts as stale. An age exactly equal to freshFor also counts as
            // stale. A clock set back yields a negative age, which stays fresh.
            return loadedAtUtc == null
                || loadedTypes != wantedTypes
                || nowUtc - loadedAtUtc.Value >= freshFor;
        }
    }
}
