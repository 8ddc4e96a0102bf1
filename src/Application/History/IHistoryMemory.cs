using System;
using System.Collections.Generic;

namespace InvoiceAI.Application.History
{
    /// <summary>
    /// The remembered part of invoice history, accessed as values and nothing else.
    /// </summary>
    /// <remarks>
    /// The plugin projects storage into a value object so the logic above it never learns where
    /// state lives or how it is shared between sessions.
    /// </remarks>
    public interface IHistoryMemory
    {
        /// <summary>Recorded decisions for the prefill decision.</summary>
        HistoryPrefillRecord Prefill { get; }

        /// <summary>Whether the last merge's server listing succeeded and is what <see cref="Prefill"/> holds.</summary>
        bool ServerStateKnown { get; }

        /// <summary>
        /// Merges one listing into the memory and reports what changed.
        /// </summary>
        /// <param name="invoices">Null when the listing did not happen this time.</param>
        /// <param name="sinceUtc">The floor and retention age.</param>
        /// <param name="nowUtc">Checkpoints and retention are stamped against this.</param>
        HistoryAdoption AdoptHistory(IReadOnlyList<HistoricalInvoice> invoices, DateTime sinceUtc, DateTime nowUtc);

        /// <summary>Writes the memory to its place.</summary>
        void Persist();
    }
}
