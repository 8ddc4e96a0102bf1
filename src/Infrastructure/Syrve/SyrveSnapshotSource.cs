/*
 * Fetches one incoming invoice by id through a document reader and turns it into a snapshot of its
 * product lines, or into the deleted marker. The public constructor uses the SDK reader, and the
 * internal one accepts any other reader. A document the reader does not return raises an exception
 * and is not treated as a deletion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Application.Reconciliation;
using Resto.Data;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// Reads one supplier invoice back from Syrve, so that a document deleted or changed after the event
    /// is recognised before anything is done with it.
    /// </summary>
    public sealed class SyrveSnapshotSource : ISnapshotSource
    {
        private readonly ISyrveDocumentReader _reader;

        public SyrveSnapshotSource() : this(new SdkDocumentReader())
        {
        }

        internal SyrveSnapshotSource(ISyrveDocumentReader reader)
        {
            _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        }

        public DocumentSnapshot Read(Guid documentId)
        {
            var documents = _reader.ReadIncomingInvoices(new List<Guid> { documentId });
            // The result is filtered by type and by id, so any other documents the reader returns
            // are ignored.
            var invoice = documents?.OfType<IncomingInvoice>().FirstOrDefault(document => document.Id == documentId);
            if (invoice is null)
            {
                throw new SnapshotUnavailableException(documentId);
            }
            // Either the deleted flag or the DELETED status is enough to count as deleted.
            if (invoice.Deleted || invoice.Status == DocumentStatus.DELETED)
            {
                return DocumentSnapshot.Deleted;
            }
            return Map(invoice);
        }

        internal static DocumentSnapshot Map(IncomingInvoice invoice)
        {
            var items = new List<SnapshotItem>();
            foreach (var item in (invoice.Items ?? new List<AbstractInvoiceItem>()).OfType<IncomingInvoiceItem>())
            {
                // Additional-expense lines, lines without a product and lines whose product has an
                // empty id are left out; items of other line types were already skipped by OfType.
                if (item.IsAdditionalExpense || item.Product is null || item.Product.Id == Guid.Empty)
                {
                    continue;
                }
                items.Add(new SnapshotItem(item.Id, item.Product.Id, item.SupProductName, item.SupCode));
            }
            return new DocumentSnapshot(items);
        }
    }
}
