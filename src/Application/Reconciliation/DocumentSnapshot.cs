using System;
using System.Collections.Generic;

namespace InvoiceAI.Application.Reconciliation
{
    /// <summary>
    /// One line of a document as the back office holds it now: the item, its
    /// product, and the printed name and supplier code that ride along.
    /// </summary>
    public sealed class SnapshotItem
    {
        public SnapshotItem(Guid itemId, Guid productId, string printedName, string supplierCode)
        {
            ItemId = itemId;
            ProductId = productId;
            PrintedName = printedName ?? "";
            SupplierCode = supplierCode ?? "";
        }

        /// <summary>The item this line is now.</summary>
        public Guid ItemId { get; }

        public Guid ProductId { get; }
        public string PrintedName { get; }
        public string SupplierCode { get; }
    }

    public sealed class DocumentSnapshot
    {
        /// <summary>
        /// This constructor always makes a live document. A deletion exists only as Deleted.
        /// </summary>
        public DocumentSnapshot(IReadOnlyList<SnapshotItem> items) : this(false, items) { }

        DocumentSnapshot(bool isDeleted, IReadOnlyList<SnapshotItem> items)
        {
            IsDeleted = isDeleted;
            // Null items become an empty list, so a live document with no lines is still not a
            // deletion.
            Items = items ?? new SnapshotItem[0];
        }

        public bool IsDeleted { get; }
        public IReadOnlyList<SnapshotItem> Items { get; }

        public static readonly DocumentSnapshot Deleted = new DocumentSnapshot(true, new SnapshotItem[0]);
    }

    /// <summary>
    /// Syrve answered the object request with no document in it; this is not a
    /// deletion.
    /// </summary>
    public sealed class SnapshotUnavailableException : Exception
    {
        /// <summary>
        /// This is thrown rather than returned as Deleted, so an empty reply is never recorded as a
        /// deletion.
        /// </summary>
        public SnapshotUnavailableException(Guid documentId)
            : base("Syrve returned no document " + documentId.ToString("D"))
        {
        }
    }
}
