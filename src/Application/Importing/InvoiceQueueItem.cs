/*
 * A mutable entry that follows one source file through the recognition queue. It holds the file
 * path, status, the parsed invoice or an error, a history link, and the times the file was queued
 * and when recognition started and finished.
 */
using System;
using System.IO;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Importing
{
    public sealed class InvoiceQueueItem
    {
        public string? Path { get; set; }
        public InvoiceQueueItemStatus Status { get; set; }
        public ParsedInvoice? Invoice { get; set; }
        public string? Error { get; set; }
        public Guid? HistoryEntryId { get; set; }
        public DateTimeOffset QueuedAtUtc { get; set; }
        public DateTimeOffset? RecognitionStartedAtUtc { get; set; }
        public DateTimeOffset? RecognitionCompletedAtUtc { get; set; }

        /// <summary>
        /// Empty rather than null when no path is set, so it can be displayed directly.
        /// </summary>
        public string FileName => Path == null ? string.Empty : System.IO.Path.GetFileName(Path);

        /// <summary>
        /// Sets each property on a new item, so later setter calls on either item do not change the
        /// other.
        /// </summary>
        internal InvoiceQueueItem Copy()
        {
            return new InvoiceQueueItem
            {
                Path = Path,
                Status = Status,
                Invoice = Invoice,
                Error = Error,
                HistoryEntryId = HistoryEntryId,
                QueuedAtUtc = QueuedAtUtc,
                RecognitionStartedAtUtc = RecognitionStartedAtUtc,
                RecognitionCompletedAtUtc = RecognitionCompletedAtUtc
            };
        }
    }
}
