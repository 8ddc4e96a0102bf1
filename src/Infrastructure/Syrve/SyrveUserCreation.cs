/*
 * Outcome of a supplier creation. It holds either the created supplier's id and name or a
 * rejection message, and is built only through Created and Rejected.
 */
namespace InvoiceAI.Infrastructure.Syrve
{
    internal sealed class SyrveUserCreation
    {
        public string SupplierId { get; }
        public string SupplierName { get; }
        public string RejectionMessage { get; }
        /// <summary>
        /// Rejected turns a null message into an empty one, so a rejected outcome never reports
        /// success.
        /// </summary>
        public bool Succeeded => RejectionMessage == null;

        private SyrveUserCreation(string supplierId, string supplierName, string rejectionMessage)
        {
            SupplierId = supplierId;
            SupplierName = supplierName;
            RejectionMessage = rejectionMessage;
        }

        public static SyrveUserCreation Created(string supplierId, string supplierName)
        {
            return new SyrveUserCreation(supplierId, supplierName, null);
        }

        public static SyrveUserCreation Rejected(string message)
        {
            return new SyrveUserCreation(null, null, message ?? "");
        }
    }
}
