using System;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Pricing
{
    /// <summary>
    /// Keeps the editable invoicing figures of a single invoice line mutually
    /// consistent: quantity, VAT-free and VAT-inclusive unit prices, totals and VAT.
    /// </summary>
    public static class LineAmountCalculator
    {
        /// <param name="changedField">The invoice field the user just edited; protects
        /// it from being overwritten while the rest of the line is recalculated.</param>
        public static void Recalculate(ParsedLine line, string changedField)
        {
            // Edits to fields that carry no amounts leave the line untouched.
            if (changedField != nameof(ParsedLine.Quantity) &&
                changedField != nameof(ParsedLine.UnitPriceWithoutVat) &&
                changedField != nameof(ParsedLine.UnitPriceWithVat) &&
                changedField != nameof(ParsedLine.VatRate) &&
                changedField != nameof(ParsedLine.TotalWithoutVat) &&
                changedField != nameof(ParsedLine.TotalWithVat) &&
                changedField != nameof(ParsedLine.VatAmount))
                return;

            // An edited total or VAT amount is turned back into a unit price first, so the
            // totals recomputed below describe the same figures the user entered.

            if (changedField == nameof(ParsedLine.TotalWithoutVat) &&
                line.Quantity.HasValue && line.Quantity.Value != decimal.Zero &&
                line.TotalWithoutVat.HasValue)
            {
                // Example: a net total of 25.00 over quantity 2 becomes a net unit price of 12.50.
                // Nothing happens at quantity zero.
                line.UnitPriceWithoutVat = Round(
                    line.TotalWithoutVat.Value / line.Quantity.Value);
            }

            if (changedField == nameof(ParsedLine.TotalWithVat) &&
                line.Quantity.HasValue && line.Quantity.Value != decimal.Zero &&
                line.TotalWithVat.HasValue)
            {
                line.UnitPriceWithVat = Round(line.TotalWithVat.Value / line.Quantity.Value);
            }

            if (changedField == nameof(ParsedLine.VatAmount) &&
                line.Quantity.HasValue && line.Quantity.Value != decimal.Zero &&
                line.VatAmount.HasValue && line.TotalWithoutVat.HasValue)
            {
                // An edited VAT amount sets the gross unit price from net plus VAT. The multiplier
                // step below is skipped for this edit so the VAT-derived price stands.
                line.UnitPriceWithVat = Round(
                    (line.TotalWithoutVat.Value + line.VatAmount.Value) / line.Quantity.Value);
            }

            // With a known VAT rate, a net-side edit drives the gross unit price; any other
            // edit keeps the gross unit price and re-derives the net one.
            if (changedField != nameof(ParsedLine.VatAmount) && line.VatRate.HasValue)
            {
                decimal multiplier = decimal.One + line.VatRate.Value / 100m;
                if (multiplier > decimal.Zero)
                {
                    if ((changedField == nameof(ParsedLine.UnitPriceWithoutVat) ||
                         changedField == nameof(ParsedLine.TotalWithoutVat)) &&
                        line.UnitPriceWithoutVat.HasValue)
                    {
                        // Example: net 10.00 at 20% gives gross 12.00. An edited rate takes the
                        // else branch and keeps the gross price.
                        line.UnitPriceWithVat = Round(line.UnitPriceWithoutVat.Value * multiplier);
                    }
                    else if (line.UnitPriceWithVat.HasValue)
                    {
                        line.UnitPriceWithoutVat = Round(line.UnitPriceWithVat.Value / multiplier);
                    }
                }
            }
            // Totals are always recomputed from quantity times unit price, so an edited total may
            // move by rounding, e.g. 10.00 over 3 units comes back as 3 × 3.33 = 9.99.
            if (line.Quantity.HasValue && line.UnitPriceWithoutVat.HasValue)
            {
                line.TotalWithoutVat = Round(line.Quantity.Value * line.UnitPriceWithoutVat.Value);
            }
            if (line.Quantity.HasValue && line.UnitPriceWithVat.HasValue)
            {
                line.TotalWithVat = Round(line.Quantity.Value * line.UnitPriceWithVat.Value);
            }
            if (line.TotalWithVat.HasValue && line.TotalWithoutVat.HasValue)
            {
                line.VatAmount = line.TotalWithVat.Value - line.TotalWithoutVat.Value;
            }

            // The legacy fields mirror the gross side after every edit.
            line.UnitPrice = line.UnitPriceWithVat;
            line.Total = line.TotalWithVat;
        }

        private static decimal Round(decimal value) =>
            decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    }
}
