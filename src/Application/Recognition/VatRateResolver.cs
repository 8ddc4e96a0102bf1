using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Recognition
{
    /// <summary>
    /// Decides the VAT rate of the items a provider reported without one, from
    /// the figures the invoice states beside them — and only where they pin the
    /// rate down.
    ///
    /// Recognition reads the stated VAT of an item and derives its rate from it,
    /// but not every provider puts a VAT column on the table.  An item too close
    /// to the rounding noise to carry its own VAT is read the same way.  The
    /// invoice's own totals still pin the rate down in most of those cases, and
    /// this resolves it: an invoice in which one rate is stated beside every
    /// taxable item applies it to the ones left without a rate.
    ///
    /// Half a percent on the rate is far below any VAT bracket, so two stated
    /// rates that close are the same bracket.
    ///
    /// Pure (no I/O): unit-testable without the OCR service.
    /// </summary>
    internal static class VatRateResolver
    {
        // Half a percent — well below any real bracket, so two rates this
        // close are the same rate.
        private const decimal SameRateTolerance = 0.5m;

        // A stated rate this high is not one: it is columns misread somewhere,
        // and resolving it into the item would spread the mistake.
        private const decimal MaximumRate = 100m;

        // A kopek per line of rounding noise; a remainder needs this many
        // times the noise to be read as the item's own VAT.
        private const decimal RoundingNoisePerLine = 0.01m;
        /// <summary>
        /// With the five-line floor the noise is 0.05, so a remainder must exceed 0.15 before it is
        /// read as the item's own VAT.
        /// </summary>
        private const decimal LeftOverMustBeTimesTheNoise = 3m;

        // Below this many printed lines a noise of their own is too thin a
        // statement.  The larger of this floor and the invoice's own line
        // count lends the noise its scale.
        private const int MinimumLinesForNoise = 5;

        /// <summary>
        /// The rate per item still ambiguous after each item's own VAT figure,
        /// together with the items the invoice's totals leave ambiguous for a
        /// person.
        /// </summary>
        public static VatRateResolution Resolve(ParsedInvoice invoice)
        {
            // Rates found here go only to items the provider left without one; an item with a
            // reported rate never gets an entry.
            var settled = new Dictionary<ParsedLine, decimal>();
            var open = new List<ParsedLine>();

            // Null items and items with a reported rate are skipped; each remaining item is either
            // settled by its own figures or left open.
            foreach (var line in invoice.Items.Where(line => line != null && !line.VatRate.HasValue))
            {
                // Its own VAT over its own net pins its rate whenever the
                // figures give one.
                var own = RateOfItsOwnVat(line);
                if (own.HasValue) settled[line] = own.Value;
                else open.Add(line);
            }

            // The deduction gives every open line the same rate or none at all, so the open lines
            // end up either all settled or all left for a person.
            if (open.Count > 0)
                foreach (var deduced in RatesOfTheOpenLines(invoice, settled, open))
                    settled[deduced.Key] = deduced.Value;

            return new VatRateResolution(settled, open.Where(line => !settled.ContainsKey(line)).ToList());
        }

        private static IEnumerable<KeyValuePair<ParsedLine, decimal>> RatesOfTheOpenLines(
            ParsedInvoice invoice,
            IDictionary<ParsedLine, decimal> settled,
            IList<ParsedLine> open)
        {
            // Distinct rates already on the invoice, reported or settled from an item's own
            // figures; decimal equality treats 20 and 20.00 as one.
            var taxable = invoice.Items.Where(line => line != null && line.VatRate.HasValue)
                .Select(line => line.VatRate.Value)
                .Concat(settled.Values)
                .Distinct()
                .ToList();
            var common = CommonRate(invoice);

            // The totals' rate is 0 whenever the stated VAT is zero, so the open lines then take
            // 0.
            if (taxable.Count == 0)
                // No item names a rate: a total stating a rate names the rate
                // they carry, and an invoice naming no rate at all is no
                // deduction.
                return common.HasValue ? AllOf(open, common.Value) : None();

            var leftOver = VatLeftForTheOpenLines(invoice, settled, open);
            // Without a remainder the single known rate is applied, not the totals' rate, and only
            // when the two agree within half a percent.
            if (!leftOver.HasValue)
            {
                // No figures to work a remainder out from: the rule has to say
                // what the invoice states outright, or not at all.
                return taxable.Count == 1 && common.HasValue
                       && Math.Abs(common.Value - taxable[0]) <= SameRateTolerance
                       ? AllOf(open, taxable[0])
                       : None();
            }

            // A kopek per printed line is what "no own VAT" means here —
            // below it the remainder names no rate at all.
            var noise = RoundingNoisePerLine * Math.Max(MinimumLinesForNoise, invoice.Items.Count);
            // Zero joins the candidates because VatOf counts nothing at rate 0, so zero fits
            // whenever the remainder is within the noise. Noise example: 3 printed lines use the
            // floor, 0.01 × 5 = 0.05; 12 lines give 0.12.
            var fitting = taxable.Concat(new[] { 0m }).Distinct().Where(rate => FitsTheLeftOver(open, rate, leftOver.Value, noise)).ToList();
            // No fitting rate, or more than one, falls back to deriving a rate for a lone open
            // line from the remainder.
            return fitting.Count == 1 ? AllOf(open, fitting[0]) : SingleOpenLineFromTheLeftOver(open, leftOver.Value, noise);
        }

        /// <summary>
        /// The amount the invoice states as VAT, less the VAT its other items
        /// carry: what is left over for the open lines.
        /// </summary>
        private static decimal? VatLeftForTheOpenLines(ParsedInvoice invoice, IDictionary<ParsedLine, decimal> settled, IList<ParsedLine> open)
        {
            var totalVat = invoice.VatAmount;
            if (!totalVat.HasValue) return null;

            var settledVat = 0m;
            // Every item outside the open lines has a reported or a settled rate; one whose VAT
            // cannot be worked out voids the whole remainder.
            foreach (var line in invoice.Items.Where(line => line != null && !open.Contains(line)))
            {
                var rate = (decimal?)line.VatRate ?? (settled.TryGetValue(line, out var deduced) ? deduced : (decimal?)null);
                var vat = rate.HasValue ? VatOf(line, rate.Value) : null;
                if (!vat.HasValue) return null;

                settledVat += vat.Value;
            }

            return totalVat.Value - settledVat;
        }

        /// <summary>
        /// A single rate explains the left-over VAT of the open lines.
        /// </summary>
        private static bool FitsTheLeftOver(IList<ParsedLine> open, decimal rate, decimal leftOver, decimal noise)
        {
            decimal stated = 0;
            foreach (var line in open)
            {
                var vat = VatOf(line, rate);
                if (!vat.HasValue) return false; // an item whose figures give no amount cannot take a stated rate

                stated += vat.Value;
            }

            // The open lines fit when their VAT at this rate lies within the noise of the
            // remainder, on either side.
            return Math.Abs(leftOver - stated) <= noise;
        }

        /// <summary>
        /// Whether the single open line of an invoice carries the left-over VAT
        /// at a rate of its own: nothing else on the document can hold it, so
        /// the left-over VAT over its net pins the rate down.
        /// </summary>
        private static IEnumerable<KeyValuePair<ParsedLine, decimal>> SingleOpenLineFromTheLeftOver(
            IList<ParsedLine> open,
            decimal leftOver,
            decimal noise)
        {
            var gross = open.Count == 1 ? GrossOf(open[0]) : null;
            // This needs exactly one open line, a remainder above three times the noise, and a
            // remainder below the gross so the net stays positive. Example: gross 120 with
            // remainder 20 gives net 100 and rate 20.00.
            if (!gross.HasValue || leftOver <= noise * LeftOverMustBeTimesTheNoise || leftOver >= gross.Value)
                return None();

            var rate = RateOf(leftOver, gross.Value - leftOver);
            return rate <= MaximumRate ? AllOf(open, rate) : None();
        }

        private static IEnumerable<KeyValuePair<ParsedLine, decimal>> AllOf(IEnumerable<ParsedLine> lines, decimal rate)
        {
            return lines.Select(line => new KeyValuePair<ParsedLine, decimal>(line, rate)).ToList();
        }

        private static IEnumerable<KeyValuePair<ParsedLine, decimal>> None()
        {
            return new List<KeyValuePair<ParsedLine, decimal>>();
        }

        /// <summary>Its own VAT figure over its own net, where the figures give one.</summary>
        private static decimal? RateOfItsOwnVat(ParsedLine line)
        {
            var gross = GrossOf(line);
            // A negative stated VAT names no rate, and neither does a missing gross.
            if (!line.VatAmount.HasValue || !gross.HasValue || line.VatAmount.Value < 0) return null;

            var net = gross.Value - line.VatAmount.Value;
            // A net at or below zero would divide by zero or flip the sign, so it yields no rate.
            return net > 0 ? (decimal?)RateOf(line.VatAmount.Value, net) : null;
        }

        /// <summary>The rate the invoice's own two totals state, where they pin one down.</summary>
        private static decimal? CommonRate(ParsedInvoice invoice)
        {
            if (!invoice.TotalWithVat.HasValue || !invoice.VatAmount.HasValue) return null;
            // Zero stated VAT is rate 0 without looking at the net.
            if (invoice.VatAmount.Value == 0) return 0;

            var net = invoice.TotalWithVat.Value - invoice.VatAmount.Value;
            if (net > 0) return RateOf(invoice.VatAmount.Value, net);
            return null;
        }

        /// <summary>The VAT a rate takes out of a line's gross — its own figure when it states one.</summary>
        private static decimal? VatOf(ParsedLine line, decimal rate)
        {
            // Rate 0 counts no VAT even when the line states an amount.
            if (rate == 0) return 0;
            // A stated amount is taken as it is, whatever the rate, so for such a line every
            // non-zero rate gives the same figure.
            if (line.VatAmount.HasValue) return line.VatAmount.Value;

            var gross = GrossOf(line);
            // Gross × rate / (100 + rate), rounded to the kopek: 120 at 20 gives 20.00, and 100 at
            // 10 gives 9.09.
            if (gross.HasValue) return decimal.Round(gross.Value * rate / (100m + rate), 2, MidpointRounding.AwayFromZero);
            return null;
        }

        /// <summary>What the line was billed gross, by the reading that pins the rate down best.</summary>
        private static decimal? GrossOf(ParsedLine line)
        {
            // The gross with VAT comes first, then the plain total, then quantity × unit price
            // with VAT rounded to two places: 3 × 33.335 = 100.005 → 100.01.
            return line.TotalWithVat ?? line.Total
                   ?? (line.Quantity.HasValue && line.UnitPriceWithVat.HasValue
                       ? decimal.Round(line.Quantity.Value * line.UnitPriceWithVat.Value, 2, MidpointRounding.AwayFromZero)
                       : (decimal?)null);
        }

        private static decimal RateOf(decimal vat, decimal net)
        {
            // The percentage is rounded to two places: VAT 18 on net 100 gives 18.00, and 1 on 3
            // gives 33.33.
            return decimal.Round(vat * 100m / net, 2, MidpointRounding.AwayFromZero);
        }
    }
}
