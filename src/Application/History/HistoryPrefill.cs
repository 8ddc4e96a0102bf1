using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using InvoiceAI.Application.Diagnostics;

namespace InvoiceAI.Application.History
{
    // The source the prefill reads, behind an interface so the tests can stand in for it.
    public interface IInvoiceHistorySource
    {
        /// <summary>
        /// Receives the start of the window, which is now less Months months.
        /// </summary>
        IReadOnlyList<HistoricalInvoice> Load(DateTime since);
    }

    // Feeds the memory once from the last months of the Syrve invoices, when the memory has no
    // prefill yet and the source is ready; a failed attempt holds off further ones for a while.
    public sealed class HistoryPrefill : IDisposable
    {
        public const int Months = 6;

        public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(1);

        private readonly IHistoryMemory _memory;
        private readonly Func<IInvoiceHistorySource> _source;
        private readonly Func<bool> _ready;
        private readonly Action _adopted;
        private readonly Func<DateTime> _utcNow;
        private int _running;
        private bool _disposed;
        private DateTime _holdUntil = DateTime.MinValue;

        public HistoryPrefill(IHistoryMemory memory, Func<IInvoiceHistorySource> source, Func<bool> ready,
            Action adopted = null, Func<DateTime> utcNow = null)
        {
            _memory = memory ?? throw new ArgumentNullException("memory");
            _source = source ?? throw new ArgumentNullException("source");
            _ready = ready ?? throw new ArgumentNullException("ready");
            _adopted = adopted;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        public DateTime HoldUntil => _holdUntil;

        /// <summary>
        /// Fire and forget: the adoption RunOnce returns is discarded.
        /// </summary>
        public void Wake()
        {
            if (_disposed)
                return;
            Task.Run(() => RunOnce());
        }

        public HistoryAdoption RunOnce()
        {
            // Checked before the running flag, so two callers may both pass here; the exchange
            // below admits only one. A failed attempt's hold blocks runs until it passes.
            if (_disposed || _memory.Prefill != null || !_memory.ServerStateKnown || _holdUntil > _utcNow() || !_ready())
                return null;
            // A concurrent call returns null at once instead of waiting for the running one.
            if (Interlocked.Exchange(ref _running, 1) == 1)
                return null;

            try
            {
                var now = _utcNow();
                // AddMonths clamps to the last valid day of the target month.
                var since = now.AddMonths(-Months);
                var invoices = _source().Load(since);
                var adoption = _memory.AdoptHistory(invoices, since, now);
                // Persisted before the adopted callback runs, so the callback sees the stored
                // state.
                _memory.Persist();
                AppLog.Info("History", "memory prefilled from " + adoption.Invoices + " Syrve invoices, "
                    + adoption.Lines + " lines, " + adoption.Added + " entries added");
                _adopted?.Invoke();
                return adoption;
            }
            catch (Exception ex)
            {
                AppLog.Warn("History", "could not prefill the memory from the Syrve invoices", ex);
                // Any failure, including one from the source factory or Persist, holds off runs
                // for an hour from now.
                _holdUntil = _utcNow() + RetryAfterFailure;
                return null;
            }
            finally
            {
                // Reset in finally so a failed run never leaves later runs blocked.
                Interlocked.Exchange(ref _running, 0);
            }
        }

        public void Dispose()
        {
            // Only stops new runs; a run already under way finishes.
            _disposed = true;
        }
    }

    // One row of a past invoice, as the memory learns from it.
    public sealed class HistoricalLine
    {
        public HistoricalLine(Guid productId, string printedName, string supplierCode, Guid? storeId, decimal? priceWithoutVat)
        {
            ProductId = productId;
            // Null names and codes become empty strings.
            PrintedName = printedName ?? "";
            SupplierCode = supplierCode ?? "";
            StoreId = storeId;
            PriceWithoutVat = priceWithoutVat;
        }

        public Guid ProductId { get; }
        public string PrintedName { get; }
        public string SupplierCode { get; }
        public Guid? StoreId { get; }
        public decimal? PriceWithoutVat { get; }
    }

    // One past invoice with its supplier, date, header store and rows.
    public sealed class HistoricalInvoice
    {
        public HistoricalInvoice(Guid supplierId, string supplierName, DateTime date, Guid? headerStoreId,
            IReadOnlyList<HistoricalLine> lines)
        {
            SupplierId = supplierId;
            SupplierName = supplierName ?? "";
            Date = date;
            HeaderStoreId = headerStoreId;
            Lines = lines ?? new List<HistoricalLine>();
        }

        public Guid SupplierId { get; }
        public string SupplierName { get; }
        public DateTime Date { get; }
        public Guid? HeaderStoreId { get; }
        public IReadOnlyList<HistoricalLine> Lines { get; }
    }

    // A record of a completed prefill.
    public sealed class HistoryPrefillRecord
    {
        public DateTime DoneAtUtc { get; set; }
        public DateTime SinceUtc { get; set; }
        public int Invoices { get; set; }
        public int Lines { get; set; }
        public int Added { get; set; }
    }

    // What one prefill read out of the history and fed the memory: how much it saw and how much
    // was new to it.
    public sealed class HistoryAdoption
    {
        public int Invoices { get; set; }
        public int Lines { get; set; }
        public int SupplierNames { get; set; }
        public int SupplierProducts { get; set; }
        public int Codes { get; set; }
        public int Names { get; set; }
        public int Stores { get; set; }
        public int Prices { get; set; }

        /// <summary>
        /// Counts only what was new to the memory. Invoices and Lines, which count what was read,
        /// are left out.
        /// </summary>
        public int Added => SupplierNames + SupplierProducts + Codes + Names + Stores + Prices;
    }
}
