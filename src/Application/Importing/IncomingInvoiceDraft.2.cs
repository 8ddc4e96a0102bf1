/*
 * These immutable classes carry an imported invoice in its final, validated form: a header, its
 * lines, and the result reported after saving. InvoiceDraftBuilder fills them in. In single-store
 * mode it sets HeaderStoreId and copies that store onto every line. It sets ContainerId only when
 * packaging quantities are sent. It passes a VatRate of zero when a line has no rate.
 */
using System;
using System.Collections.Generic;

namespace InvoiceAI.Application.Importing
{
    public sealed class IncomingInvoiceDraft
    {
        public IncomingInvoiceDraft(
            DateTime invoiceDate,
            DateTime? dueDate,
            string invoiceNumber,
            Guid supplierId,
            Guid? headerStoreId,
            Guid? conceptionId,
            bool postImmediately,
            IReadOnlyList<IncomingInvoiceDraftLine> lines)
        {
            InvoiceDate = invoiceDate;
            DueDate = dueDate;
            InvoiceNumber = invoiceNumber;
            SupplierId = supplierId;
            HeaderStoreId = headerStoreId;
            ConceptionId = conceptionId;
            PostImmediately = postImmediately;
            // A null line list becomes an empty list, so consumers can enumerate Lines without a
            // null check.
            Lines = lines ?? new List<IncomingInvoiceDraftLine>();
        }

        public DateTime InvoiceDate { get; }
        public DateTime? DueDate { get; }
        public string InvoiceNumber { get; }
        public Guid SupplierId { get; }
        /// <summary>
        /// Null unless the draft was built in single-store mode.
        /// </summary>
        public Guid? HeaderStoreId { get; }
        public Guid? ConceptionId { get; }
        public bool PostImmediately { get; }
        public IReadOnlyList<IncomingInvoiceDraftLine> Lines { get; }
    }

    public sealed class IncomingInvoiceDraftLine
    {
        /// <summary>
        /// No validation happens here; the builder has already checked the quantity and prices, and
        /// a quantity of zero or less never reaches this constructor.
        /// </summary>
        public IncomingInvoiceDraftLine(
            Guid productId,
            Guid? storeId,
            Guid? containerId,
            string supplierCode,
            string supplierProductName,
            decimal quantity,
            decimal priceWithoutVat,
            decimal priceWithVat,
            decimal totalWithVat,
            decimal vatRate)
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
        }

        public Guid ProductId { get; }
        public Guid? StoreId { get; }
        /// <summary>
        /// Null unless packaging quantities were requested when the draft was built.
        /// </summary>
        public Guid? ContainerId { get; }
        public string SupplierCode { get; }
        public string SupplierProductName { get; }
        public decimal Quantity { get; }
        public decimal PriceWithoutVat { get; }
        public decimal PriceWithVat { get; }
        public decimal TotalWithVat { get; }
        /// <summary>
        /// Zero when the parsed line had no rate.
        /// </summary>
        public decimal VatRate { get; }
    }

    public sealed class SavedIncomingInvoice
    {
        /// <summary>
        /// DocumentNumber is nullable, while DocumentId and ItemCount are always supplied.
        /// </summary>
        public SavedIncomingInvoice(Guid documentId, int itemCount, string validationSummary, string? documentNumber)
        {
            DocumentId = documentId;
            ItemCount = itemCount;
            ValidationSummary = validationSummary;
            DocumentNumber = documentNumber;
        }

        public Guid DocumentId { get; }
        public int ItemCount { get; }
        public string ValidationSummary { get; }
        public string? DocumentNumber { get; }
    }
}
