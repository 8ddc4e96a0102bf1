using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Domain;
using InvoiceAI.Localization;

namespace InvoiceAI.Application.Importing
{
    // The supplier's document total can exceed the rows' sum by a rounding discount the rows do
    // not show. That difference is spread over the rows in proportion to each row's own WithVAT,
    // and is never booked as one synthetic row.
    public static class InvoiceTotalReconciler
    {
        // The tolerance is a cent on either side.
        public static readonly decimal Tolerance = 0.01m;

        /// <summary>
        /// Sums only rows that state a WithVAT; a row without one is skipped rather than counted as
        /// zero. A null invoice yields a rows side of 0 and no document total.
        /// </summary>
        public static InvoiceTotalMismatch Inspect(ParsedInvoice invoice)
        {
            var rowsWithVat = invoice?.Items?.Where(line => line != null && line.TotalWithVat.HasValue)
                .Sum(line => line.TotalWithVat.Value) ?? 0m;
            // An excise the rows do not carry yet still belongs to the rows' side of the comparison.
            if (invoice != null && !invoice.ExciseAllocated)
                rowsWithVat += invoice.ExciseAmount ?? 0m;
            return new InvoiceTotalMismatch(rowsWithVat, invoice?.TotalWithVat);
        }

        // A row without a positive quantity or without stated money. Spreading the document
        // discount over it would mint money out of nothing: an unstated quantity is never
        // added up as zero.
        public static bool IsNonAllocable(ParsedLine line) =>
            line == null || !line.Quantity.HasValue || line.Quantity.Value <= 0 || !line.TotalWithVat.HasValue
            || line.TotalWithVat.Value <= 0 || !line.TotalWithoutVat.HasValue || line.TotalWithoutVat.Value < 0;

        // A package return or a tare refund: a row booked with a negative quantity, or one whose
        // WithVAT is zero or less. It is not a share of the rounding discount and keeps exactly
        // what the file gave it.
        public static bool IsTareLike(ParsedLine line) =>
            line == null || (line.Quantity.HasValue && line.Quantity.Value <= 0) ||
            (line.TotalWithVat.HasValue && line.TotalWithVat.Value <= 0);

        // Whether any row is one the reconciler will leave alone.
        public static bool HasTareLikeLine(ParsedInvoice invoice) =>
            invoice?.Items != null && invoice.Items.Any(IsTareLike);

        /// <summary>
        /// Spreads only a positive difference. It throws when the document total is missing, there
        /// are no rows, the totals already agree within the tolerance, the rows exceed the
        /// document, or any row is non-allocable.
        /// </summary>
        public static AppliedDocumentDiscount DistributeDocumentDiscount(ParsedInvoice invoice)
        {
            if (invoice == null || !invoice.TotalWithVat.HasValue)
                throw new InvoiceTotalReconciliationException(Strings.Get("Reconcile_NoDocumentTotal"));
            if (invoice.Items == null || invoice.Items.Count == 0)
                throw new InvoiceTotalReconciliationException(Strings.Get("Reconcile_NoItems"));

            var mismatch = Inspect(invoice);
            // A difference of exactly one cent still counts as balanced.
            if (!mismatch.DifferenceWithVat.HasValue || Math.Abs(mismatch.DifferenceWithVat.Value) <= Tolerance)
                throw new InvoiceTotalReconciliationException(Strings.Get("Reconcile_AlreadyBalanced"));
            if (mismatch.DifferenceWithVat.Value < 0)
                throw new InvoiceTotalReconciliationException(Strings.Get("Reconcile_NegativeDifference"));

            var lines = invoice.Items.ToList();
            // Every check runs before any row is written, so a thrown refusal leaves the invoice's
            // rows untouched.
            if (lines.Any(IsNonAllocable))
                throw new InvoiceTotalReconciliationException(Strings.Get("Reconcile_LineNotVerified"));
            // Positive, because every row passed IsNonAllocable, so the division into it below
            // cannot be by zero.
            var rowsWithVat = lines.Sum(line => line.TotalWithVat.Value);
            var withoutVatSum = lines.Where(line => line.TotalWithoutVat.HasValue)
                .Sum(line => line.TotalWithoutVat.Value);
            if (withoutVatSum <= 0) withoutVatSum = 0;

            // The supplier's own WithoutVAT total when the document states it; otherwise the rows'
            // WithoutVAT sum scaled by the document's WithVAT against the rows' WithVAT.
            var withoutVatTarget = invoice.TotalWithoutVat
                ?? (withoutVatSum > 0
                    ? decimal.Round(withoutVatSum * invoice.TotalWithVat.Value / rowsWithVat, 2, MidpointRounding.AwayFromZero)
                    : 0m);

            // An excise not yet on the rows is kept out of their share: the rows are spread over
            // the document total without it.
            var withoutExcise = invoice.TotalWithVat.Value - (invoice.ExciseAllocated ? 0m : invoice.ExciseAmount ?? 0m);
            // Inspect counts an unallocated excise on the rows' side, so the rows' share here is
            // the document total less that excise.
            var withVat = Allocate(lines, line => line.TotalWithVat.Value, withoutExcise);
            var withoutVat = withoutVatSum > 0
                ? Allocate(lines, line => line.TotalWithoutVat ?? 0m, withoutVatTarget)
                : new decimal[lines.Count];

            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                line.TotalWithVat = withVat[i];
                line.TotalWithoutVat = withoutVat[i];
                line.VatAmount = line.TotalWithVat.Value - line.TotalWithoutVat.Value;
                // Quantity is positive for every row here, so both unit prices divide safely.
                line.UnitPriceWithVat = line.TotalWithVat.Value / line.Quantity.Value;
                line.UnitPriceWithoutVat = line.TotalWithoutVat.Value / line.Quantity.Value;
                // UnitPrice and Total follow the WithVAT figures, not the WithoutVAT ones.
                line.UnitPrice = line.UnitPriceWithVat;
                line.Total = line.TotalWithVat;
            }

            return new AppliedDocumentDiscount(mismatch.DifferenceWithVat.Value, lines.Count);
        }

        // Each row's rounded share of the target, the last row taking the rest, so the shares sum
        // to the target whole.
        internal static decimal[] Allocate(IReadOnlyList<ParsedLine> lines, Func<ParsedLine, decimal> source, decimal target)
        {
            // A non-positive source sum gives all-zero shares whatever the target. An empty list
            // gives an empty array.
            var sum = lines.Sum(source);
            if (sum <= 0)
                return new decimal[lines.Count];
            var shares = new decimal[lines.Count];
            var remaining = target;
            for (var i = 0; i < lines.Count; i++)
            {
                // Rounding drift lands on the last row. Example: target 10 over three equal rows
                // gives 3.33, 3.33 and 3.34.
                if (i == lines.Count - 1)
                {
                    shares[i] = remaining;
                    continue;
                }
                var share = decimal.Round(target * source(lines[i]) / sum, 2, MidpointRounding.AwayFromZero);
                shares[i] = share;
                remaining -= share;
            }
            return shares;
        }
    }

    public sealed class InvoiceTotalReconciliationException : Exception
    {
        public InvoiceTotalReconciliationException(string message) : base(message)
        {
        }
    }
}
