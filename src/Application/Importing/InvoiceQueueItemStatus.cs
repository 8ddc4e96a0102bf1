/*
 * Recognition states of one queued invoice, from waiting through to recognized or failed.
 */
using InvoiceAI.Domain;
using InvoiceAI.Localization;

namespace InvoiceAI.Application.Importing
{
    public enum InvoiceQueueItemStatus
    {
        Waiting,

        Recognizing,

        Recognized,

        Failed
    }
}
