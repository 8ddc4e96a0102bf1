/*
 * Immutable carriers for handing a reviewed invoice to the save step and reporting what was saved.
 * IncomingInvoiceDraft holds the header fields and a list of IncomingInvoiceDraftLine rows, and
 * SavedIncomingInvoice returns the document id, item count, validation summary and number. Every
 * property is get-only and set once in its constructor, so a built draft cannot change afterwards.
 * The constructors only substitute defaults: an empty list for missing lines and a fresh id for a
 * line built without one.
 */
using System;
using System.Collections.Generic;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Importing
{
    /// <summary>
    /// A reviewed, already reconciled document, independent of WinForms and plugin contracts.
    /// Numeric choices arrive already decided.
    /// </summary>
    public sealed class IncomingInvoiceDraft
    {
        public DateTime InvoiceDate { get; }
        public DateTime? DueDate { get; }
        public string InvoiceNumber { get; }
        public Guid SupplierId { get; }
        public Guid? HeaderStoreId { get; }
        public Guid? ConceptionId { get; }
        public bool PostImmediately { get; }
        public IReadOnlyList<IncomingInvoiceDraftLine> Lines { get; }

        public IncomingInvoiceDraft(DateTime invoiceDate, DateTime? dueDate,
            string invoiceNumber, Guid supplierId, Guid? headerStoreId, Guid? conceptionId,
            bool postImmediately, IReadOnlyList<IncomingInvoiceDraftLine> lines)
        {
            InvoiceDate = invoiceDate;
            DueDate = dueDate;
            InvoiceNumber = invoiceNumber;
            SupplierId = supplierId;
            HeaderStoreId = headerStoreId;
            ConceptionId = conceptionId;
            PostImmediately = postImmediately;
            // A null line list becomes an empty list, so Lines can be enumerated without a null
            // check; a non-null list is kept as the same reference that was passed in.
            Lines = lines ?? new List<IncomingInvoiceDraftLine>();
        }
    }

    /// <summary>
    /// One row of the draft; the nullable StoreId and ContainerId stay null when the caller passes
    /// none.
    /// </summary>
    public sealed class IncomingInvoiceDraftLine
    {
        public Guid ProductId { get; }
        public Guid? StoreId { get; }
        public Guid? ContainerId { get; }
        public string SupplierCode { get; }
        public string SupplierProductName { get; }
        public decimal Quantity { get; }
        public decimal PriceWithoutVat { get; }
        public decimal PriceWithVat { get; }
        /// <summary>
        /// Stored exactly as given; the constructor does not compute it from Quantity and
        /// PriceWithVat.
        /// </summary>
        public decimal TotalWithVat { get; }
        public decimal VatRate { get; }
        public Guid ItemId { get; }
        /// <summary>The reviewed line verbatim; null for a manually added row.</summary>
        public ParsedLine Source { get; }

        public IncomingInvoiceDraftLine(Guid productId, Guid? storeId, Guid? containerId,
            string supplierCode, string supplierProductName, decimal quantity,
            decimal priceWithoutVat, decimal priceWithVat, decimal totalWithVat,
            decimal vatRate, ParsedLine source = null, Guid? itemId = null)
        {
            ProductId = productId;
            StoreId = storeId;
            ContainerId = containerId;
            SupplierCode = supplierCode;
            SupplierProductName = supplierProductName;
            Quantity = quantity;
            PriceWithoutVat = priceWithoutVat;
            PriceWithVat = priceWithVat;
            TotalWithVat = totalWithVat;
            VatRate = vatRate;
            Source = source;
            // A missing itemId draws a new Guid on each construction, so lines built without one
            // never share an id; passing the same itemId keeps the id stable across rebuilds.
            ItemId = itemId ?? Guid.NewGuid();
        }
    }

    /// <summary>Result returned from saving an incoming invoice document.</summary>
    public sealed class SavedIncomingInvoice
    {
        public Guid DocumentId { get; }
        /// <summary>
        /// Stored as given rather than counted from any line list.
        /// </summary>
        public int ItemCount { get; }
        public string ValidationSummary { get; }
        public string DocumentNumber { get; }

        public SavedIncomingInvoice(Guid documentId, int itemCount,
            string validationSummary, string documentNumber)
        {
            DocumentId = documentId;
            ItemCount = itemCount;
            ValidationSummary = validationSummary;
            DocumentNumber = documentNumber;
        }
    }
}
