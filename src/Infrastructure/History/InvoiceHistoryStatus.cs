/*
 * Lifecycle states of an invoice in history, with explicit numeric values.
 */
namespace InvoiceAI.Infrastructure.History
{
    public enum InvoiceHistoryStatus
    {
        Uploaded = 0,

        Recognized = 1,

        Failed = 2,

        Saved = 3,

        Recognizing = 4
    }
}
