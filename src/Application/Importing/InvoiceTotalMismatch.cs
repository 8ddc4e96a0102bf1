/*
 * Compares the sum of the recognised rows with the total printed on the invoice, giving a signed
 * difference and two flags with a 0.01 tolerance, and holds the amount and row count of a discount
 * spread over rows.
 */
using InvoiceAI.Domain;
using System;

namespace InvoiceAI.Application.Importing
{
    /// <summary>The signed difference between the recognised rows and the supplier's invoice total.</summary>
    public sealed class InvoiceTotalMismatch
    {
        public InvoiceTotalMismatch(decimal lineTotalWithVat, decimal? documentTotalWithVat)
        {
            LineTotalWithVat = lineTotalWithVat;
            DocumentTotalWithVat = documentTotalWithVat;
        }

        public decimal LineTotalWithVat { get; }
        public decimal? DocumentTotalWithVat { get; }
        /// <summary>
        /// Rows at 105.00 against a document at 100.00 give +5.00, so both flags are true. Rows at
        /// 99.00 give -1.00, which needs attention but allows no discount. A difference of exactly
        /// 0.01 raises neither flag, and without a document total both are false.
        /// </summary>
        public decimal? DifferenceWithVat =>
            DocumentTotalWithVat == null ? (decimal?)null : LineTotalWithVat - DocumentTotalWithVat.Value;
        public bool RequiresAttention => DifferenceWithVat.HasValue && Math.Abs(DifferenceWithVat.Value) > 0.01m;
        public bool CanDistributeDiscount => DifferenceWithVat.HasValue && DifferenceWithVat.Value > 0.01m;
    }

    /// <summary>
    /// Holds only the discount amount with VAT and the number of rows it was applied to.
    /// </summary>
    public sealed class AppliedDocumentDiscount
    {
        public AppliedDocumentDiscount(decimal amountWithVat, int lineCount)
        {
            AmountWithVat = amountWithVat;
            LineCount = lineCount;
        }

        public decimal AmountWithVat { get; }
        public int LineCount { get; }
    }
}
