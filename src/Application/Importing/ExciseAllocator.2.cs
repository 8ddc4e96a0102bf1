/*
 * This code works out which invoice lines carry a document-level excise amount and folds the
 * excise into their prices. Allocate turns the excise back into its base amount by dividing by the
 * rate. FindCombinations and Combine then search every subset of one to four allocable lines whose
 * with-VAT totals match that base to within two cents. The fewest-line matches are preferred. A
 * tie is settled only if exactly one combination has marker-matching names on all its lines. Apply
 * then splits the excise over the chosen lines and rewrites their totals and unit prices, changing
 * the ParsedLine objects in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Importing
{
    public sealed class ExciseAllocationResult
    {
        public ExciseAllocationResult(
            ExciseAllocationOutcome outcome,
            IReadOnlyList<ParsedLine> lines,
            bool usedTieBreaker)
        {
            Outcome = outcome;
            Lines = lines;
            UsedTieBreaker = usedTieBreaker;
        }

        public ExciseAllocationOutcome Outcome { get; }
        public IReadOnlyList<ParsedLine> Lines { get; }
        /// <summary>
        /// True when the combination was chosen by the name-marker tie-breaker rather than being
        /// the only smallest match.
        /// </summary>
        public bool UsedTieBreaker { get; }
    }

    public static class ExciseAllocator
    {
        /// <summary>
        /// A fraction, not a percent: with 0.05, an excise of 10.00 implies a base of 200.00.
        /// </summary>
        public static readonly decimal DefaultRetailExciseRate = 0.05m;

        /// <summary>
        /// Matches names with a digit then an asterisk, a decimal number then "л", a number then
        /// "%", or the word "vol", in any case.
        /// </summary>
        private static readonly Regex ExciseMarker = new Regex(
            @"\d\s*\*|\d[.,]\d+\s*л\b|\d+\s*%|\bvol\b",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// The cap keeps the search polynomial: with 20 eligible lines, sizes one to four give 20 +
        /// 190 + 1140 + 4845 = 6195 subsets.
        /// </summary>
        private const int MaxCombinationSize = 4;
        /// <summary>
        /// The allowed gap between the base and a subset sum absorbs rounding from computing the
        /// base and from per-line cents.
        /// </summary>
        private const long ToleranceCents = 2;

        public static ExciseAllocationResult Allocate(ParsedInvoice invoice, decimal rate)
        {
            // A missing or non-positive excise amount or rate yields NotFound before the division
            // below, so a zero rate never divides.
            if (invoice?.ExciseAmount == null || invoice.ExciseAmount.Value <= 0 || rate <= 0)
                return new ExciseAllocationResult(ExciseAllocationOutcome.NotFound, Array.Empty<ParsedLine>(), false);

            var eligibleLines = (invoice.Items ?? new List<ParsedLine>())
                .Where(line => !InvoiceTotalReconciler.IsNonAllocable(line))
                .ToList();
            // Excise 10.00 at rate 0.05 gives 200.00, which is 20000 cents; subsets summing to
            // 19998 to 20002 cents match.
            long exiseBasisCents = ToCents(invoice.ExciseAmount.Value / rate);
            var combinations = FindCombinations(eligibleLines, exiseBasisCents);

            if (combinations.Count == 0)
                return new ExciseAllocationResult(ExciseAllocationOutcome.NotFound, Array.Empty<ParsedLine>(), false);

            int smallestSize = combinations.Min(combo => combo.Count);
            var smallest = combinations.Where(combo => combo.Count == smallestSize).ToList();

            // A single smallest match is applied without needing the tie-breaker.
            if (smallest.Count == 1)
                return Apply(smallest[0], invoice.ExciseAmount.Value, false);

            var taggedOnly = smallest
                .Where(combo => combo.All(line => ExciseMarker.IsMatch(line.Name ?? "")))
                .ToList();

            if (taggedOnly.Count == 1)
                return Apply(taggedOnly[0], invoice.ExciseAmount.Value, true);

            // Several equally small matches that the markers cannot separate leave the invoice
            // unchanged.
            return new ExciseAllocationResult(ExciseAllocationOutcome.Ambiguous, Array.Empty<ParsedLine>(), false);
        }

        private static ExciseAllocationResult Apply(List<ParsedLine> lines, decimal totalExcise, bool usedTieBreaker)
        {
            // One amount comes back per line, in the same order, which the loop relies on by
            // indexing with i.
            var amounts = InvoiceTotalReconciler.Allocate(lines, line => line.TotalWithVat!.Value, totalExcise);

            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                decimal exciseAmount = amounts[i];

                // The same excise is added to both the with-VAT and the without-VAT totals, and
                // unit prices are recomputed from the new totals; a null Quantity leaves the unit
                // prices null.
                line.TotalWithVat = line.TotalWithVat + exciseAmount;
                line.TotalWithoutVat = line.TotalWithoutVat + exciseAmount;
                line.UnitPriceWithVat = line.TotalWithVat / line.Quantity;
                line.UnitPriceWithoutVat = line.TotalWithoutVat / line.Quantity;
                line.UnitPrice = line.UnitPriceWithVat;
                line.Total = line.TotalWithVat;
            }

            return new ExciseAllocationResult(ExciseAllocationOutcome.Applied, lines, usedTieBreaker);
        }

        private static long ToCents(decimal amount)
        {
            // Rounds half away from zero: 12.345 becomes 1234.5 and then 1235 cents.
            return (long)Decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Находит все подмножества размера 1..MaxCombinationSize, чья сумма TotalWithVat
        /// попадает в [target-tol, target+tol] в копейках.
        /// </summary>
        private static List<List<ParsedLine>> FindCombinations(List<ParsedLine> lines, long targetCents)
        {
            var results = new List<List<ParsedLine>>();
            // With no eligible lines, maxSize is zero, no search runs and the result is empty.
            int maxSize = Math.Min(MaxCombinationSize, lines.Count);

            var current = new List<ParsedLine>();
            // Sizes are searched in ascending order, so results are grouped from the smallest
            // subsets up.
            for (int size = 1; size <= maxSize; size++)
                Combine(lines, size, 0, current, 0L, targetCents, results);

            return results;
        }

        private static void Combine(
            List<ParsedLine> lines,
            int size,
            int start,
            List<ParsedLine> current,
            long sumCents,
            long targetCents,
            List<List<ParsedLine>> results)
        {
            // The sum is tested only once a subset reaches the full size; shorter partial sums are
            // never compared.
            if (current.Count == size)
            {
                if (Math.Abs(sumCents - targetCents) <= ToleranceCents)
                    results.Add(new List<ParsedLine>(current));
                return;
            }

            for (int i = start; i < lines.Count; i++)
            {
                current.Add(lines[i]);
                // Starting the next level at i + 1 means no line is reused and each subset is
                // produced in one order only.
                Combine(lines, size, i + 1, current, sumCents + ToCents(lines[i].TotalWithVat!.Value), targetCents, results);
                // The line is removed after the call returns so the shared current list can be
                // reused for the next candidate.
                current.RemoveAt(current.Count - 1);
            }
        }
    }
}
