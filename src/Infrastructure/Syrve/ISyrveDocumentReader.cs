/*
 * Reads incoming invoices in two steps: list summary records by date range and status, then load
 * full documents for the chosen ids.
 */
using System;
using System.Collections.Generic;
using Resto.Data;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>Reads incoming invoices from the back office.</summary>
    internal interface ISyrveDocumentReader
    {
        IList<InvoiceDocumentSimpleListRecord> ListIncomingInvoices(DateTime from, DateTime to, ICollection<DocumentStatus> statuses);
        IList<AbstractDocument> ReadIncomingInvoices(List<Guid> ids);
    }
}
