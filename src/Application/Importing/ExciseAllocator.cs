using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Importing
{
    /// <summary>What <see cref="ExciseAllocator.Allocate"/> did with the document.</summary>
    public sealed class ExciseAllocationResult
    {
        public ExciseAllocationResult(ExciseAllocationOutcome outcome,
            IReadOnlyList<ParsedLine> lines, bool usedTieBreaker)
        {
            Outcome = outcome;
            Lines = lines;
            UsedTieBreaker = usedTieBreaker;
        }

        public ExciseAllocationOutcome Outcome { get; }

        /// <summary>The lines whose totals were raised; empty unless <see cref="Outcome"/> is <see cref="ExciseAllocationOutcome.Applied"/>.</summary>
        public IReadOnlyList<ParsedLine> Lines { get; }

        /// <summary>True when the marker tie-break chose the lines; false for an exact unique sum.</summary>
        public bool UsedTieBreaker { get; }
    }

    /// <summary>
    /// Finds which body lines carry a header excise amount the supplier left out of the
    /// body price, and folds it in so the header total still agrees.
    /// </summary>
    public static class ExciseAllocator
    {
        /// <summary>Default retail excise rate.</summary>
        public static readonly decimal DefaultRetailExciseRate = 0.05m;

        /// <summary>
        /// A line that could carry excise: a number followed by a multiplier, a litre
        /// volume, a percentage or «vol».
        /// </summary>
        private static readonly Regex ExciseMarker = new Regex(
            @"\d\s*\*|\d[.,]\d+\s*л\b|\d+\s*%|\bvol\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Combinations taken across the candidate lines; four is plenty for one invoice.</summary>
        private const int MaxCombinationSize = 4;

        /// <summary>Two cents; the header excise is printed in two decimals.</summary>
        private const long ToleranceCents = 2;

        /// <param name="invoice">The parsed document being posted.</param>
        /// <param name="rate">What one body measure of the line costs.</param>
        public static ExciseAllocationResult Allocate(ParsedInvoice invoice, decimal rate)
        {
            // Missing, zero or negative excise or rate yields NotFound and leaves every line
            // untouched.
            if (invoice?.ExciseAmount == null
                || invoice.ExciseAmount.Value <= 0 || rate <= 0)
            {
                return new ExciseAllocationResult(ExciseAllocationOutcome.NotFound,
                    Array.Empty<ParsedLine>(), false);
            }

            // A tare-labelled line is not a product row, so it cannot be the excised drink:
            // no body search may include one.
            var candidates = (invoice.Items ?? new List<ParsedLine>())
                .Where(line => !InvoiceTotalReconciler.IsNonAllocable(line)).ToList();
            // This is the body total the excised lines must add up to. Example: excise 5.00 at
            // rate 0.05 gives 100.00, so the target is 10000 cents.
            var targetCents = ToCents(invoice.ExciseAmount.Value / rate);
            // The printed excise may be off by half a cent, which the division scales by 1/rate.
            var toleranceCents = ToleranceCents + (long)Math.Ceiling(0.5m / rate);
            // Every subset of 1 to 4 lines is tried. With 40 candidates that is 91,390 four-line
            // sets plus the smaller ones.
            var combinations = FindCombinations(candidates, targetCents, toleranceCents);
            if (combinations.Count == 0)
            {
                return new ExciseAllocationResult(ExciseAllocationOutcome.NotFound,
                    Array.Empty<ParsedLine>(), false);
            }

            // The fewest lines win: a single matching line beats any matching pair.
            var smallestSize = combinations.Min(combo => combo.Count);
            var smallest = combinations.Where(combo => combo.Count == smallestSize).ToList();
            if (smallest.Count == 1)
            {
                return Apply(smallest[0], invoice.ExciseAmount.Value, usedTieBreaker: false);
            }

            // Several combinations of the same size fit the amount; prefer the one whose
            // lines all carry an excise marker in their names.
            var marked = smallest.Where(combo => combo.All(line =>
                ExciseMarker.IsMatch(line.Name ?? ""))).ToList();
            // Exactly one marked combination must remain. None or several give Ambiguous, and no
            // line is changed.
            if (marked.Count == 1)
            {
                return Apply(marked[0], invoice.ExciseAmount.Value, usedTieBreaker: true);
            }

            return new ExciseAllocationResult(ExciseAllocationOutcome.Ambiguous,
                Array.Empty<ParsedLine>(), false);
        }

        /// <summary>
        /// Pushes the excise into the chosen lines' totals, proportionally to their
        /// current spread so a mixed combination shifts the larger line more.
        /// </summary>
        private static ExciseAllocationResult Apply(List<ParsedLine> lines, decimal totalExcise, bool usedTieBreaker)
        {
            // FindCombinations already read TotalWithVat.Value on these lines, so it is non-null
            // here.
            var additions = InvoiceTotalReconciler.Allocate(lines, line => line.TotalWithVat.Value, totalExcise);
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                line.TotalWithVat = line.TotalWithVat + additions[i];
                // The same amount is added to both totals, so the excise adds nothing to the VAT
                // part.
                line.TotalWithoutVat = line.TotalWithoutVat + additions[i];
                // The unit price rises by exactly the share of the excise drawn per unit.
                line.UnitPriceWithVat = line.TotalWithVat / line.Quantity;
                line.UnitPriceWithoutVat = line.TotalWithoutVat / line.Quantity;
                // UnitPrice and Total mirror the with-VAT values.
                line.UnitPrice = line.UnitPriceWithVat;
                line.Total = line.TotalWithVat;
            }

            return new ExciseAllocationResult(ExciseAllocationOutcome.Applied, lines, usedTieBreaker);
        }

        /// <summary>Rounds half away from zero to whole cents.</summary>
        private static long ToCents(decimal amount)
        {
            // Example: 12.345 gives 1235 cents, and -0.005 gives -1 cent.
            return (long)decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);
        }

        private static List<List<ParsedLine>> FindCombinations(List<ParsedLine> lines, long targetCents, long toleranceCents)
        {
            var results = new List<List<ParsedLine>>();
            var max = Math.Min(MaxCombinationSize, lines.Count);
            var current = new List<ParsedLine>();
            for (var size = 1; size <= max; size++)
            {
                Combine(lines, size, 0, current, 0, targetCents, results, toleranceCents);
            }

            return results;
        }

        private static void Combine(List<ParsedLine> lines, int size, int start,
            List<ParsedLine> current, long sumCents, long targetCents,
            List<List<ParsedLine>> results, long toleranceCents)
        {
            if (current.Count == size)
            {
                // Each line total is rounded to cents before summing, and the sum may differ from
                // the target by up to the tolerance either way.
                if (Math.Abs(sumCents - targetCents) <= toleranceCents)
                {
                    results.Add(new List<ParsedLine>(current));
                }

                return;
            }

            // Starting from i + 1 visits each set once, in index order, and never uses a line
            // twice.
            for (var i = start; i < lines.Count; i++)
            {
                current.Add(lines[i]);
                Combine(lines, size, i + 1, current,
                    sumCents + ToCents(lines[i].TotalWithVat.Value), targetCents, results, toleranceCents);
                current.RemoveAt(current.Count - 1);
            }
        }
    }
}
