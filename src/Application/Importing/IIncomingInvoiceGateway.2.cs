/*
 * Saves an incoming invoice draft, or appends more lines to an already saved document by its id;
 * both return the saved invoice.
 */
using System;
using System.Collections.Generic;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Importing
{
    public interface IIncomingInvoiceGateway
    {
        SavedIncomingInvoice Save(IncomingInvoiceDraft draft);

        SavedIncomingInvoice AppendLines(Guid documentId, IReadOnlyList<IncomingInvoiceDraftLine> lines);
    }
}
