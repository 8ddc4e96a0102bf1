using System;
using System.Linq;
using InvoiceAI.Application.Importing;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// The body of the supplier-create operation: URL-encoded fields joined with '&amp;'. Pure data handling,
    /// so the body can be verified without a live server.
    /// </summary>
    internal static class SyrveSupplierForm
    {
        public static string Build(Guid id, SupplierDraft draft)
        {
            var fields = new[]
            {
                new[] { "code", draft.ResolveCode(id) },
                new[] { "name", draft.Name },
                new[] { "supplier", "true" },
                new[] { "employee", "false" },
                new[] { "client", "false" },
                new[] { "deleted", "false" }
            }.ToList();
            // No taxpayer field is sent when there are no digits.
            if (draft.TaxpayerIdDigits.Length > 0)
            {
                fields.Add(new[] { "taxpayerIdNumber", draft.TaxpayerIdDigits });
            }
            // Names and values are escaped separately, so '&' or '=' in a supplier name cannot
            // split a field. "A&B" becomes name=A%26B.
            return string.Join("&", fields.Select(field => Uri.EscapeDataString(field[0]) + "=" + Uri.EscapeDataString(field[1])));
        }
    }
}
