namespace InvoiceAI.Application.Reconciliation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using InvoiceAI.Application.Diagnostics;
    using InvoiceAI.Application.Feedback;
    using InvoiceAI.Application.Importing;
    using InvoiceAI.Domain;

    /// <summary>
    /// The lines of the document a save places into inventory, with what the
    /// supplier printed on them, looked up when the save succeeds.
    /// </summary>
    public sealed class LedgerRecorder
    {
        /// <summary>The hard bound on the lines one document keeps in the ledger.</summary>
        public const int MaxLinesPerDocument = 5000;

        private readonly IFeedbackGate _gate;
        private readonly IReconciliationLedger _ledger;
        private readonly Func<DateTime> _utcNow;

        /// <summary>Initializes a new instance of the <see cref="LedgerRecorder"/> class.</summary>
        public LedgerRecorder(IFeedbackGate gate, IReconciliationLedger ledger, Func<DateTime> utcNow = null)
        {
            this._gate = gate ?? throw new ArgumentNullException(nameof(gate));
            this._ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
            this._utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Records the saved lines under the feedback line numbers they carry, and
        /// the sent lines the document no longer holds under their number alone.
        /// </summary>
        public int Record(string organizationId, Guid documentId, IEnumerable<ParsedLine> sentLines, IEnumerable<IncomingInvoiceDraftLine> documentLines)
        {
            try
            {
                // Any missing argument or a closed gate records nothing and reports zero lines.
                if (string.IsNullOrWhiteSpace(organizationId) || documentId == Guid.Empty || sentLines == null || documentLines == null || !this._gate.IsEnabled(organizationId))
                {
                    return 0;
                }

                // Only lines with a source and a positive feedback number are recorded with item,
                // product, name and code.
                List<LedgerLine> lines = documentLines
                    .Where(line => line.Source != null && line.Source.FeedbackLineNo > 0)
                    .Select(line => new LedgerLine
                    {
                        No = line.Source.FeedbackLineNo,
                        ItemId = line.ItemId,
                        ProductId = line.ProductId,
                        NameKey = Matching.NameKey.Of(line.SupplierProductName),
                        SupplierCode = LedgerComparer.CodeKey(line.SupplierCode)
                    })
                    .ToList();
                var inDocument = new HashSet<int>(lines.Select(line => line.No));

                // Sent lines the document no longer holds get an empty item id and product and no
                // name or code, so the comparer reports them unmatched.
                lines.AddRange(sentLines
                    .Where(line => line.FeedbackLineNo > 0 && !inDocument.Contains(line.FeedbackLineNo))
                    .Select(line => new LedgerLine { No = line.FeedbackLineNo }));

                if (lines.Count == 0)
                {
                    return 0;
                }

                this._ledger.Update(documentId, current =>
                {
                    // SavedAtUtc is set only when the entry is created, so saving the same
                    // document again keeps the first save time.
                    LedgerEntry entry = current ?? new LedgerEntry { DocumentId = documentId, OrganizationId = organizationId, SavedAtUtc = this._utcNow() };
                    entry.Merge(lines);
                    if (entry.Lines.Count > MaxLinesPerDocument)
                    {
                        // Lines are ordered by number after the merge, so the bound keeps the
                        // lowest 5000 numbers.
                        entry.Lines = entry.Lines.Take(MaxLinesPerDocument).ToList();
                    }

                    return entry;
                });
                // This counts the lines handed to the ledger, not the lines it holds after merging
                // and bounding.
                return lines.Count;
            }
            catch (Exception exception)
            {
                // Every failure is logged and reported as zero, so recording never throws to the
                // caller.
                AppLog.Warn("Reconciliation", "could not record the saved lines", exception);
                return 0;
            }
        }
    }

    /// <summary>
    /// The open end of the ledger: entries past their last checkpoint are noise on
    /// disk, and a clock stepped back leaves entries dated in the future
    /// that no checkpoint would ever claim.
    /// </summary>
    public static class LedgerRetention
    {
        /// <summary>The hard bound on the whole ledger.</summary>
        public const int MaxEntries = 6300;

        /// <summary>
        /// Drops the entries past their last checkpoint, backdates those saved in
        /// the future, and bounds the count, and gives back the entries worth
        /// checking. A backdated entry that then falls past the bound is dropped
        /// the same way, so that the bound holds on the ledger itself.
        /// </summary>
        public static List<LedgerEntry> Apply(IReconciliationLedger ledger, IEnumerable<LedgerEntry> entries, DateTime nowUtc)
        {
            var kept = new List<LedgerEntry>();
            foreach (LedgerEntry entry in entries)
            {
                // A finished entry leaves the store and is not handed back for checking.
                if (CheckpointPlan.IsFinished(entry, nowUtc))
                {
                    ledger.Remove(entry.DocumentId);
                    continue;
                }

                if (entry.SavedAtUtc > nowUtc)
                {
                    // After redating, checkpoints run from now instead of from a moment that has
                    // not come yet.
                    Redate(ledger, entry, nowUtc);
                }

                kept.Add(entry);
            }

            // Below the bound, Take gets a count of zero or less and drops nothing. Above it, the
            // oldest saves go first: 6305 kept entries drop the 5 oldest. The ToList lets kept be
            // changed inside the loop.
            foreach (LedgerEntry excess in kept.OrderBy(entry => entry.SavedAtUtc).Take(kept.Count - MaxEntries).ToList())
            {
                AppLog.Warn(
                    "Reconciliation",
                    "the ledger holds more than " + MaxEntries + " entries, the unfinished entry of document "
                        + excess.DocumentId + " saved at " + excess.SavedAtUtc.ToString("o")
                        + " is dropped after " + excess.CheckpointsDone + " of " + 2 + " checkpoints");
                ledger.Remove(excess.DocumentId);
                kept.Remove(excess);
            }

            return kept;
        }

        private static void Redate(IReconciliationLedger ledger, LedgerEntry entry, DateTime nowUtc)
        {
            ledger.Update(entry.DocumentId, current =>
            {
                if (current == null)
                {
                    // An entry already gone from the store is left gone.
                    return null;
                }

                current.SavedAtUtc = nowUtc;
                return current;
            });
            // The in-memory date is changed too, so the ordering by save time sees the redated
            // value.
            entry.SavedAtUtc = nowUtc;
        }
    }
}
