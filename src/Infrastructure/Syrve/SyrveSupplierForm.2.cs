using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Application.Importing;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// Builds the urlencoded supplier body for the Server's supplier
    /// endpoint. Pure so the test target can pin the wire shape.
    /// </summary>
    internal static class SyrveSupplierForm
    {
        /// <summary>
        /// Field order is fixed; every name and value is percent-escaped, so spaces become %20, not
        /// '+'.
        /// </summary>
        public static String Build(Guid id, SupplierDraft draft)
        {
            var fields = new List<String[]>
            {
                new[] { "code", draft.ResolveCode(id) },
                new[] { "name", draft.Name },
                new[] { "supplier", "true" },
                new[] { "employee", "false" },
                new[] { "client", "false" },
                new[] { "deleted", "false" },
            };
            // The taxpayer id is optional: an absent one must not be
            // invented, so the field is only sent when digits are present.
            if (draft.TaxpayerIdDigits.Length > 0)
            {
                fields.Add(new[] { "taxpayerIdNumber", draft.TaxpayerIdDigits });
            }
            return String.Join("&", fields.Select(field => Uri.EscapeDataString(field[0]) + "=" + Uri.EscapeDataString(field[1])));
        }
    }
}
