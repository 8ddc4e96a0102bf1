using System;
using System.Collections.Generic;

namespace InvoiceAI.Application.History
{
    /// <summary>
    /// Lists the host's own incoming invoices.
    /// </summary>
    /// <remarks>
    /// <paramref name="sinceUtc"/> — the retention instant — is the one filter. Implemented by the
    /// plugin over its web client, so the application layer stays free of it.
    /// </remarks>
    public interface IInvoiceHistorySource
    {
        /// <summary>
        /// Performs the listing.
        /// </summary>
        /// <returns>Every non-deleted incoming invoice whose UtcDate is at or after <paramref name="sinceUtc"/>, in any order.</returns>
        /// <exception cref="Exception">
        /// Failures surface as exceptions and are logged by the caller — "nothing remembered"
        /// and "could not remember" are different facts.
        /// </exception>
        IReadOnlyList<HistoricalInvoice> Load(DateTime sinceUtc);
    }
}
