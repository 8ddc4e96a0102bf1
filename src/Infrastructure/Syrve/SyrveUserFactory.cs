using System;
using InvoiceAI.Application.Importing;
using Resto.Data;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// Builds the supplier user that is sent to Syrve from a supplier draft.
    /// </summary>
    internal static class SyrveUserFactory
    {
        /// <summary>
        /// Creates a supplier with no role and no card, marked as supplier only.
        /// </summary>
        public static User CreateSupplier(Guid id, SupplierDraft draft, EdiSystem ediSystem)
        {
            var supplier = new User(id, new LocalizableValue(draft.Name), null, string.Empty, null, ediSystem)
            {
                Supplier = true,
                Employee = false,
                Client = false,
                SupplierType = SupplierType.SUPPLIER,
                // Never blank: the draft falls back to a code derived from the supplier's id.
                Code = draft.ResolveCode(id)
            };
            // Left unset when there are no digits, just as the form body in SyrveSupplierForm
            // leaves the field out. Both paths take the code from ResolveCode with the same id.
            if (draft.TaxpayerIdDigits.Length > 0)
            {
                supplier.TaxpayerIdNumber = draft.TaxpayerIdDigits;
            }
            return supplier;
        }
    }
}
