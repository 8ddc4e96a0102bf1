using System;
using Resto.Data;
using InvoiceAI.Application.Importing;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// Constructs supplier users for the SDK, so every caller builds the
    /// same record. Kept out of the UI code so it stays testable.
    /// </summary>
    internal static class SyrveUserFactory
    {
        public static User CreateSupplier(Guid id, SupplierDraft draft, EdiSystem ediSystem)
        {
            // Built with no role, an empty string argument and no card; only the supplier flag is
            // set.
            var user = new User(id, new LocalizableValue(draft.Name), (Role)null, String.Empty, (Card)null, ediSystem)
            {
                Supplier = true,
                Employee = false,
                Client = false,
                SupplierType = SupplierType.SUPPLIER,
                Code = draft.ResolveCode(id),
            };
            // The taxpayer id is optional: an absent or unreadable one must
            // not invent a value, so the supplier is created without it.
            if (draft.TaxpayerIdDigits.Length > 0)
            {
                user.TaxpayerIdNumber = draft.TaxpayerIdDigits;
            }
            return user;
        }
    }
}
