/*
 * Compares an invoice's line totals with its document total and can spread the surplus across the
 * lines. Inspect sums the line totals with VAT and adds any excise not yet allocated to lines. The
 * resulting InvoiceTotalMismatch gives the difference, lines minus document.
 * DistributeDocumentDiscount works only when the lines exceed the document by more than Tolerance.
 * It rescales every line's with-VAT and without-VAT totals proportionally through Allocate, then
 * recomputes VAT and unit prices. Unusable input raises InvoiceTotalReconciliationException with a
 * localized message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Importing
{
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
        /// Null when the document has no total. A positive value means the lines add up to more
        /// than the document.
        /// </summary>
        public decimal? DifferenceWithVat => LineTotalWithVat - DocumentTotalWithVat;
        /// <summary>
        /// Uses a strict comparison, so a difference of exactly 0.01 in either direction needs no
        /// attention.
        /// </summary>
        public bool RequiresAttention => DifferenceWithVat.HasValue && Math.Abs(DifferenceWithVat.Value) > InvoiceTotalReconciler.Tolerance;
        /// <summary>
        /// Only a surplus on the lines can be distributed as a discount. A shortfall cannot.
        /// </summary>
        public bool CanDistributeDiscount => DifferenceWithVat.HasValue && DifferenceWithVat.Value > InvoiceTotalReconciler.Tolerance;
    }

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

    public static class InvoiceTotalReconciler
    {
        public static readonly decimal Tolerance = 0.01m;

        public static InvoiceTotalMismatch Inspect(ParsedInvoice invoice)
        {
            // Null lines and lines without a with-VAT total contribute nothing, and a null invoice
            // yields zero.
            var lineTotal = invoice?.Items == null ? 0m : invoice.Items.Where(line => line != null && line.TotalWithVat.HasValue).Sum(line => line.TotalWithVat.Value);
            if (invoice != null && !invoice.ExciseAllocated) lineTotal += invoice.ExciseAmount ?? 0m;
            return new InvoiceTotalMismatch(lineTotal, invoice?.TotalWithVat);
        }

        /// <summary>
        /// True for a line the discount cannot be spread over. The quantity must be positive
        /// because unit prices divide by it, the with-VAT total must be positive, and the
        /// without-VAT total must be present and not negative.
        /// </summary>
        public static bool IsNonAllocable(ParsedLine line)
        {
            return line == null || line.Quantity == null || line.Quantity <= 0
                || line.TotalWithVat == null || line.TotalWithVat <= 0
                || line.TotalWithoutVat == null || line.TotalWithoutVat < 0;
        }

        /// <summary>
        /// Unlike IsNonAllocable, missing quantities or totals do not count. Only a null line or an
        /// explicit zero or negative value does.
        /// </summary>
        public static bool IsTareLike(ParsedLine line)
        {
            return line == null || (line.Quantity != null && line.Quantity <= 0)
                || (line.TotalWithVat != null && line.TotalWithVat <= 0);
        }

        public static bool HasTareLikeLine(ParsedInvoice invoice)
        {
            return invoice?.Items != null && invoice.Items.Any(IsTareLike);
        }

        public static AppliedDocumentDiscount DistributeDocumentDiscount(ParsedInvoice invoice)
        {
            if (invoice == null || invoice.TotalWithVat == null) throw new InvoiceTotalReconciliationException(InvoiceAI.Localization.Strings.Get("Reconcile_NoDocumentTotal"));
            if (invoice.Items == null || invoice.Items.Count == 0) throw new InvoiceTotalReconciliationException(InvoiceAI.Localization.Strings.Get("Reconcile_NoItems"));
            // Checks run in a fixed order: document total, items, balance, sign of the difference,
            // then each line. The first failure decides the message.
            var mismatch = Inspect(invoice);
            if (!mismatch.DifferenceWithVat.HasValue || Math.Abs(mismatch.DifferenceWithVat.Value) <= Tolerance)
                throw new InvoiceTotalReconciliationException(InvoiceAI.Localization.Strings.Get("Reconcile_AlreadyBalanced"));
            if (mismatch.DifferenceWithVat.Value < 0m)
                throw new InvoiceTotalReconciliationException(InvoiceAI.Localization.Strings.Get("Reconcile_NegativeDifference"));
            var lines = invoice.Items.ToList();
            // Rejecting every non-allocable line guarantees that Quantity and both totals are
            // non-null and positive in the loop below. The without-VAT total may still be zero.
            if (lines.Any(IsNonAllocable)) throw new InvoiceTotalReconciliationException(InvoiceAI.Localization.Strings.Get("Reconcile_LineNotVerified"));

            var oldTotalWithVat = lines.Sum(line => line.TotalWithVat.Value);
            var oldTotalWithoutVat = lines.Where(line => line.TotalWithoutVat != null).Sum(line => line.TotalWithoutVat.Value);
            if (oldTotalWithoutVat <= 0m) oldTotalWithoutVat = 0m;
            var targetWithoutVat = invoice.TotalWithoutVat ?? (oldTotalWithoutVat > 0m ? decimal.Round(oldTotalWithoutVat * invoice.TotalWithVat.Value / oldTotalWithVat, 2, MidpointRounding.AwayFromZero) : 0m);
            // An excise not yet on the lines is excluded from what they receive because it sits
            // outside the line totals.
            var newWithVat = Allocate(lines, line => line.TotalWithVat.Value, invoice.TotalWithVat.Value - (invoice.ExciseAllocated ? 0m : invoice.ExciseAmount ?? 0m));
            // When every net total is zero, all lines get zero without VAT, so their VAT amount
            // equals their whole with-VAT total.
            var newWithoutVat = oldTotalWithoutVat > 0m ? Allocate(lines, line => line.TotalWithoutVat ?? 0m, targetWithoutVat) : new decimal[lines.Count];
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                line.TotalWithVat = newWithVat[i];
                line.TotalWithoutVat = newWithoutVat[i];
                line.VatAmount = line.TotalWithVat.Value - line.TotalWithoutVat.Value;
                // Total and UnitPrice are set to the with-VAT figures.
                line.UnitPriceWithVat = line.TotalWithVat.Value / line.Quantity.Value;
                line.UnitPriceWithoutVat = line.TotalWithoutVat.Value / line.Quantity.Value;
                line.UnitPrice = line.UnitPriceWithVat;
                line.Total = line.TotalWithVat;
            }
            return new AppliedDocumentDiscount(mismatch.DifferenceWithVat.Value, lines.Count);
        }

        /// <summary>
        /// Splits target in proportion to each line's source value, rounding each share to cents.
        /// The last line takes whatever remains, so the results sum to target exactly. Continuing
        /// the example with target 90: the first line gets round(90 × 60 / 100) = 54 and the last
        /// gets 36. When the source values sum to zero or less, every share is zero and target is
        /// not reached.
        /// </summary>
        internal static decimal[] Allocate(IReadOnlyList<ParsedLine> lines, Func<ParsedLine, decimal> source, decimal target)
        {
            var original = lines.Sum(source);
            if (original <= 0m) return new decimal[lines.Count];
            var result = new decimal[lines.Count];
            var remaining = target;
            for (var i = 0; i < lines.Count; i++)
            {
                if (i == lines.Count - 1) result[i] = remaining;
                else
                {
                    var value = decimal.Round(target * source(lines[i]) / original, 2, MidpointRounding.AwayFromZero);
                    result[i] = value;
                    remaining -= value;
                }
            }
            return result;
        }
    }

    public sealed class InvoiceTotalReconciliationException : Exception
    {
        public InvoiceTotalReconciliationException(string message) : base(message) { }
    }
}
