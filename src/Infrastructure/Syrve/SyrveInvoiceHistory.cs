/*
 * Builds a history of incoming invoices for matching. It lists new or processed incoming invoices
 * from a start day through today, keeps the ids of at most the newest 2000, then reads the full
 * documents in batches of 50 and maps each one to a supplier record with its product lines. The
 * reader and the clock are injected, so the internal constructor can replace both, while the
 * public one uses the SDK reader and local time. Mapping drops invoices without a supplier and
 * lines without a product, so the result can be shorter than the id list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Application.History;
using Resto.Data;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// Supplier, time and product facts for incoming invoices, loaded in bounded batches.
    /// </summary>
    public sealed class SyrveInvoiceHistory : IInvoiceHistorySource
    {
        /// <summary>
        /// Only documents in these two statuses are requested from the reader.
        /// </summary>
        private static readonly List<Resto.Data.DocumentStatus> LiveStatuses =
            new List<Resto.Data.DocumentStatus>
            {
                Resto.Data.DocumentStatus.NEW,
                Resto.Data.DocumentStatus.PROCESSED
            };

        /// <summary>Live invoices are bounded to 2000 documents.</summary>
        public const int MaxDocuments = 2000;
        /// <summary>Documents per detail batch, so full documents never load in one call.</summary>
        public const int DocumentBatch = 50;

        /// <summary>
        /// Serves both the list query and the full-document reads that Load makes.
        /// </summary>
        private readonly ISyrveDocumentReader _reader;
        /// <summary>
        /// Used only for the upper bound of the date range, so a test can fix that bound.
        /// </summary>
        private readonly Func<DateTime> _now;

        public SyrveInvoiceHistory()
            : this(new SdkDocumentReader(), () => DateTime.Now)
        {
        }

        internal SyrveInvoiceHistory(ISyrveDocumentReader reader, Func<DateTime> now)
        {
            // Null arguments fail here at construction rather than at the first Load.
            _reader = reader ?? throw new ArgumentNullException("reader");
            _now = now ?? throw new ArgumentNullException("now");
        }

        public IReadOnlyList<HistoricalInvoice> Load(DateTime sinceUtc)
        {
            // The UTC cutoff is converted to local time and cut to midnight, so the whole first
            // day is included, including invoices earlier that day than the cutoff.
            DateTime from = sinceUtc.ToLocalTime().Date;
            // The upper bound is local midnight after today, so the range covers all of today.
            DateTime to = _now().Date.AddDays(1);

            // Newest invoices first, so the ceiling drops the oldest ones.
            List<Guid> ids = (_reader.ListIncomingInvoices(from, to, LiveStatuses)
                    ?? new List<InvoiceDocumentSimpleListRecord>())
                .Where(
                    delegate(InvoiceDocumentSimpleListRecord record)
                    {
                        // Records without an id could not be read later, so they are discarded
                        // before sorting.
                        return record != null && record.DocumentId.HasValue;
                    })
                .OrderByDescending(
                    delegate(InvoiceDocumentSimpleListRecord record)
                    {
                        // Undated records sort as oldest, so they are the first to drop past the
                        // 2000 cap.
                        return record.Date ?? DateTime.MinValue;
                    })
                .Select(
                    delegate(InvoiceDocumentSimpleListRecord record)
                    {
                        // Distinct keeps the first occurrence, so a repeated id keeps its newest
                        // position before Take applies the cap.
                        return record.DocumentId.Value;
                    })
                .Distinct()
                .Take(MaxDocuments)
                .ToList();

            var result = new List<HistoricalInvoice>();
            // Ids are read in slices of DocumentBatch: 120 ids give reads of 50, 50 and 20. An
            // empty id list makes no read call.
            for (int start = 0; start < ids.Count; start += DocumentBatch)
            {
                List<Guid> batch = ids.Skip(start).Take(DocumentBatch).ToList();
                // A null reply counts as an empty batch. Only IncomingInvoice documents are
                // mapped, and invoices that Map rejects are filtered out.
                IList<AbstractDocument> documents = _reader.ReadIncomingInvoices(batch)
                    ?? new List<AbstractDocument>();
                result.AddRange(
                    documents.OfType<IncomingInvoice>()
                        .Select(Map)
                        .Where(delegate(HistoricalInvoice invoice) { return invoice != null; }));
            }

            return result;
        }

        // Additional expenses and lines without a product are skipped.
        internal static HistoricalInvoice Map(IncomingInvoice invoice)
        {
            // An invoice that has no supplier id cannot be attributed, so the whole invoice is
            // dropped.
            if (invoice == null || invoice.Supplier == null || invoice.Supplier.Id == Guid.Empty)
            {
                return null;
            }

            var lines = new List<HistoricalLine>();
            foreach (IncomingInvoiceItem item in (invoice.Items
                                                  ?? new List<AbstractInvoiceItem>()).OfType<IncomingInvoiceItem>())
            {
                // An empty product id is treated the same as a missing product.
                if (item.IsAdditionalExpense || item.Product == null || item.Product.Id == Guid.Empty)
                {
                    continue;
                }

                // The store is optional on each line. A net price of zero or less is passed as
                // null, not 0, so it reads as unknown.
                lines.Add(new HistoricalLine(
                    item.Product.Id,
                    item.SupProductName,
                    item.SupCode,
                    item.Store == null ? (Guid?)null : item.Store.Id,
                    item.PriceWithoutNds > 0m ? (decimal?)item.PriceWithoutNds : null));
            }

            // The default store is passed separately from the line stores. An invoice whose lines
            // are all skipped still gives a record, with an empty line list.
            return new HistoricalInvoice(
                invoice.Supplier.Id,
                invoice.Supplier.CompanyOrName,
                invoice.DateIncoming,
                invoice.DefaultStore == null ? (Guid?)null : invoice.DefaultStore.Id,
                lines);
        }
    }
}
