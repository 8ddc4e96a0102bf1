using System;

namespace InvoiceAI.Infrastructure.Feedback
{
    /// <summary>
    /// One queued feedback payload as read back from the outbox. Id is the bare file name.
    /// </summary>
    public sealed class OutboxEntry
    {
        public string Id { get; set; }
        public string OrganizationId { get; set; }
        public string PayloadJson { get; set; }
        public DateTime QueuedAt { get; set; }
    }
}
