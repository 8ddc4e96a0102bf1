namespace InvoiceAI.Application.Reconciliation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;

    /// <summary>
    /// One batch of checkpoint reports for the server, in the documented wire
    /// shape. The bounds are the server's validation limits, and a report is
    /// trimmed to them when it is built.
    /// </summary>
    public sealed class MatchReconciliationPayload
    {
        /// <summary>The version of this shape on the wire.</summary>
        public const int SchemaVersionNumber = 1;

        /// <summary>The most reports a batch may carry.</summary>
        public const int MaxReports = 100;

        /// <summary>The most changed lines one report may carry.</summary>
        public const int MaxChangesPerReport = 500;

        /// <summary>The most checked lines one report may count.</summary>
        public const int MaxLinesChecked = 5000;

        /// <summary>The most unmatched line numbers one report may carry.</summary>
        public const int MaxUnmatchedLines = 5000;

        /// <summary>Gets or sets the version of this shape.</summary>
        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; } = SchemaVersionNumber;

        /// <summary>Gets or sets the reports.</summary>
        [JsonProperty("reports")]
        public List<ReconciliationReportPayload> Reports { get; set; } = new List<ReconciliationReportPayload>();
    }

    /// <summary>One checkpoint report for one saved document.</summary>
    public sealed class ReconciliationReportPayload
    {
        /// <summary>The state of a document that still holds its lines.</summary>
        public const string CheckedState = "checked";

        /// <summary>The state of a document removed in full.</summary>
        public const string DeletedState = "deleted";

        /// <summary>Gets or sets the id the document was given at save time.</summary>
        [JsonProperty("invoiceId")]
        public Guid InvoiceId { get; set; }

        /// <summary>Gets or sets the checkpoint.</summary>
        [JsonProperty("checkpoint")]
        public int Checkpoint { get; set; }

        /// <summary>Gets or sets the state, checked or deleted.</summary>
        [JsonProperty("state")]
        public string State { get; set; }

        /// <summary>Gets or sets how many document lines still live in inventory; zero for a deleted document.</summary>
        [JsonProperty("linesChecked")]
        public int LinesChecked { get; set; }

        /// <summary>Gets or sets when the platform checked it.</summary>
        [JsonProperty("checkedAt")]
        public DateTime CheckedAt { get; set; }

        /// <summary>Gets or sets the lines now filed under another product than at save time.</summary>
        [JsonProperty("changes")]
        public List<ReconciliationChangePayload> Changes { get; set; } = new List<ReconciliationChangePayload>();

        /// <summary>Gets or sets the numbers of the lines whose item is gone.</summary>
        [JsonProperty("unmatchedLines")]
        public List<int> UnmatchedLines { get; set; } = new List<int>();
    }

    /// <summary>One line whose item now sits under another product.</summary>
    public sealed class ReconciliationChangePayload
    {
        /// <summary>Gets or sets the 1-based loading number as the platform sent it.</summary>
        [JsonProperty("lineNo")]
        public int LineNo { get; set; }

        /// <summary>Gets or sets the product the item is filed under now.</summary>
        [JsonProperty("productId")]
        public Guid ProductId { get; set; }
    }

    /// <summary>The outcome of one pass over the ledger.</summary>
    internal sealed class PassSummary
    {
        public int Due { get; set; }

        public int Read { get; set; }

        public int Unreadable { get; set; }

        public int Matched { get; set; }

        public int Unmatched { get; set; }

        public int Delivered { get; set; }

        /// <summary>The reports the server refused, each with its message.</summary>
        public List<(PendingReport Queued, string Message)> Refused { get; } = new List<(PendingReport, string)>();

        public int Dropped { get; set; }

        public string PauseReason { get; private set; }

        public DateTime PausedUntil { get; private set; }

        /// <summary>
        /// A pass with nothing due and no pause is not logged.
        /// </summary>
        public bool IsWorthLogging => this.Due > 0 || this.PauseReason != null;

        public void Pause(string reason, DateTime until)
        {
            // A later pause overwrites the reason and end of an earlier one.
            this.PauseReason = reason;
            this.PausedUntil = until;
        }

        public override string ToString()
        {
            // The Z is copied literally; PausedUntil is written as given, not converted.
            string pause = this.PauseReason == null
                ? "no"
                : this.PauseReason + " until=" + this.PausedUntil.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
            return "pass due=" + this.Due
                + " read=" + this.Read
                + " unreadable=" + this.Unreadable
                + " matched=" + this.Matched
                + " unmatched=" + this.Unmatched
                + " delivered=" + this.Delivered
                + " refused=" + this.Refused.Count
                + " dropped=" + this.Dropped
                + " paused=" + pause;
        }
    }

    /// <summary>Builds the wire shape of a computed checkpoint.</summary>
    public static class ReconciliationReportBuilder
    {
        public static ReconciliationReportPayload Build(LedgerEntry entry, int checkpoint, DocumentCheck check, DateTime checkedAtUtc)
        {
            // A deleted report keeps LinesChecked at zero and its lists empty.
            var report = new ReconciliationReportPayload
            {
                InvoiceId = entry.DocumentId,
                Checkpoint = checkpoint,
                CheckedAt = DateTime.SpecifyKind(checkedAtUtc, DateTimeKind.Utc)
            };
            if (check.State == ReconciliationState.Deleted)
            {
                report.State = ReconciliationReportPayload.DeletedState;
                return report;
            }

            report.State = ReconciliationReportPayload.CheckedState;
            // Changes past the first 500 are not sent as changes. Their numbers join the unmatched
            // list and leave the checked count. With 1000 matched lines and 620 changes, 120
            // numbers move, LinesChecked is 880, and 500 changes are sent.
            var trimmed = check.Changes.Skip(MatchReconciliationPayload.MaxChangesPerReport).Select(change => change.No).ToList();
            report.LinesChecked = Math.Min(check.LinesChecked - trimmed.Count, MatchReconciliationPayload.MaxLinesChecked);
            report.Changes = check.Changes
                .Take(Math.Min(report.LinesChecked, MatchReconciliationPayload.MaxChangesPerReport))
                .Select(change => new ReconciliationChangePayload { LineNo = change.No, ProductId = change.ProductId })
                .ToList();
            // Unmatched and trimmed numbers are merged ascending, and past 5000 the highest
            // numbers are dropped.
            report.UnmatchedLines = check.UnmatchedLines.Concat(trimmed).OrderBy(no => no)
                .Take(MatchReconciliationPayload.MaxUnmatchedLines)
                .ToList();
            return report;
        }
    }
}
