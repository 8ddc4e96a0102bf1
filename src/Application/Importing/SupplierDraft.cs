using System;
using System.Linq;
using InvoiceAI.Localization;

namespace InvoiceAI.Application.Importing
{
    // The modal's values, reduced to what the Backend endpoint receives. The code stays optional:
    // a blank code remains valid rather than becoming a mandatory field.
    internal sealed class SupplierDraft
    {
        private const string GeneratedCodePrefix = "OCR-SUP-";
        private const int GeneratedCodeIdLength = 10;

        public SupplierDraft(string name, string taxpayerIdNumber, string code)
        {
            // A name of only whitespace is rejected, the same as a missing one.
            Name = (name ?? "").Trim();
            if (Name.Length == 0)
                throw new ArgumentException(Strings.Get("SupplierCreate_NameRequired"), "name");

            TaxpayerIdNumber = (taxpayerIdNumber ?? "").Trim();
            // A code of only whitespace becomes blank and is later replaced by a generated one.
            Code = (code ?? "").Trim();
            // A masked field may carry spaces or dashes; the digits are what identify the legal entity.
            TaxpayerIdDigits = new string((TaxpayerIdNumber ?? "")
                .Where(c => c >= '0' && c <= '9')
                .ToArray());
        }

        public string Name { get; }

        // Exactly what the modal showed.
        public string TaxpayerIdNumber { get; }

        public string Code { get; }

        public string TaxpayerIdDigits { get; }

        // A blank code is replaced by one derived from the supplier's id; an operator-typed code
        // is never invented over.
        public string ResolveCode(Guid id) =>
            Code.Length > 0 ? Code : GeneratedCodePrefix + id.ToString("N").Substring(0, GeneratedCodeIdLength);
    }
}
