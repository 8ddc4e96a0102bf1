using System;
using System.Collections.Generic;
using InvoiceAI.Domain;
using Newtonsoft.Json.Linq;

namespace InvoiceAI.Application.Recognition
{
    /// <summary>
    /// Maps the backend's raw OCR payload onto the plugin's own <see cref="ParsedInvoice"/>
    /// shape, filling in totals and VAT figures that can be derived from the ones present
    /// (<see cref="NormalizeLine"/>).
    /// </summary>
    public sealed class InvoiceResultMapper
    {
        public ParsedInvoice Map(JObject payload)
        {
            if (payload == null)
                throw new FormatException(Localization.Strings.Get("Recognition_ServerReturnedNoData"));

            ParsedInvoice invoice = payload.ToObject<ParsedInvoice>();
            if (invoice == null)
                throw new FormatException(Localization.Strings.Get("Recognition_CouldNotReadData"));

            invoice.Items = invoice.Items ?? new List<ParsedLine>();
            invoice.Corrections = invoice.Corrections ?? new List<string>();
            invoice.SkippedLines = invoice.SkippedLines ?? new List<string>();
            // Each total is copied into the other only when missing, so if both are given they may
            // differ.
            invoice.TotalWithVat = invoice.TotalWithVat ?? invoice.TotalAmount;
            invoice.TotalAmount = invoice.TotalAmount ?? invoice.TotalWithVat;

            // Derive the net invoice total from the gross total and the VAT amount when missing.
            invoice.TotalWithoutVat = invoice.TotalWithoutVat
                ?? (invoice.TotalWithVat.HasValue && invoice.VatAmount.HasValue
                    ? invoice.TotalWithVat.Value - invoice.VatAmount.Value
                    : (decimal?)null);

            // The invoice-wide VAT rate implied by the invoice totals, rounded to 2 decimals.
            decimal? inferredVatRate = InferCommonVatRate(invoice);

            foreach (ParsedLine line in invoice.Items)
                NormalizeLine(line, inferredVatRate);

            return invoice;
        }

        private static decimal? InferCommonVatRate(ParsedInvoice invoice)
        {
            if (!invoice.TotalWithVat.HasValue || !invoice.VatAmount.HasValue)
                return null;
            // A VAT amount of zero means a 0% rate even when the base could not be computed.
            if (invoice.VatAmount.Value == decimal.Zero)
                return decimal.Zero;

            decimal baseAmount = invoice.TotalWithVat.Value - invoice.VatAmount.Value;
            // A base of zero or less would mean dividing by zero or getting a meaningless rate, so
            // no rate is inferred.
            if (baseAmount <= decimal.Zero)
                return null;

            return decimal.Round(invoice.VatAmount.Value * 100m / baseAmount, 2);
        }

        private static void NormalizeLine(ParsedLine line, decimal? inferredVatRate)
        {
            if (line == null)
                return;

            // Copying the legacy and current fields both ways gives a single source for the steps
            // below.
            line.UnitPriceWithVat = line.UnitPriceWithVat ?? line.UnitPrice;
            line.UnitPrice = line.UnitPrice ?? line.UnitPriceWithVat;
            line.TotalWithVat = line.TotalWithVat ?? line.Total;
            line.Total = line.Total ?? line.TotalWithVat;

            // The gross total is computed only when neither total field was given, e.g. quantity 3
            // at 10.50 gives 31.50.
            if (!line.TotalWithVat.HasValue && line.Quantity.HasValue && line.UnitPriceWithVat.HasValue)
                line.TotalWithVat = Round(line.Quantity.Value * line.UnitPriceWithVat.Value);

            line.Total = line.Total ?? line.TotalWithVat;

            // Back out the line's own net total from its gross total and VAT amount.
            if (!line.TotalWithoutVat.HasValue && line.TotalWithVat.HasValue && line.VatAmount.HasValue)
                line.TotalWithoutVat = line.TotalWithVat.Value - line.VatAmount.Value;

            // When this line's own VAT rate is missing, fall back onto the invoice-wide rate
            // inferred from the totals — but only when there is a gross line amount to apply
            // it to. Flagged so the derived amounts can be pointed out to the user.
            if (!line.VatRate.HasValue && inferredVatRate.HasValue && line.TotalWithVat.HasValue)
            {
                line.VatRate = inferredVatRate;
                line.VatBreakdownDerived = true;
            }

            if (line.VatRate.HasValue)
            {
                // A rate of -100 or below would make the multiplier zero or negative, so the
                // VAT-based derivations are skipped.
                decimal multiplier = decimal.One + line.VatRate.Value / 100m;
                if (multiplier > decimal.Zero)
                {
                    if (!line.UnitPriceWithoutVat.HasValue && line.UnitPriceWithVat.HasValue)
                    {
                        // Example: gross 120 at 20% gives 120 / 1.2 = 100.00 net.
                        line.UnitPriceWithoutVat = Round(line.UnitPriceWithVat.Value / multiplier);
                        line.VatBreakdownDerived = true;
                    }
                    if (!line.UnitPriceWithVat.HasValue && line.UnitPriceWithoutVat.HasValue)
                    {
                        line.UnitPriceWithVat = Round(line.UnitPriceWithoutVat.Value * multiplier);
                        line.VatBreakdownDerived = true;
                    }
                    // Discounts are filled in too, but do not mark the breakdown as derived.
                    if (!line.LineDiscountWithoutVat.HasValue && line.LineDiscountWithVat.HasValue)
                        line.LineDiscountWithoutVat = Round(line.LineDiscountWithVat.Value / multiplier);
                    if (!line.LineDiscountWithVat.HasValue && line.LineDiscountWithoutVat.HasValue)
                        line.LineDiscountWithVat = Round(line.LineDiscountWithoutVat.Value * multiplier);
                }
            }

            // When a net total is known but no net unit price, back the unit price out of
            // the total and the quantity. Not flagged as derived: both inputs were read.
            if (!line.UnitPriceWithoutVat.HasValue && line.Quantity.HasValue &&
                line.Quantity.Value != decimal.Zero && line.TotalWithoutVat.HasValue)
            {
                // Skipped when the quantity is zero so there is no division by zero.
                line.UnitPriceWithoutVat = Round(line.TotalWithoutVat.Value / line.Quantity.Value);
            }

            if (!line.TotalWithoutVat.HasValue && line.Quantity.HasValue && line.UnitPriceWithoutVat.HasValue)
            {
                line.TotalWithoutVat = Round(line.Quantity.Value * line.UnitPriceWithoutVat.Value);
                line.VatBreakdownDerived = true;
            }
            if (!line.VatAmount.HasValue && line.TotalWithVat.HasValue && line.TotalWithoutVat.HasValue)
            {
                // Not rounded: both operands are already amounts, so the result comes out exact.
                line.VatAmount = line.TotalWithVat.Value - line.TotalWithoutVat.Value;
                line.VatBreakdownDerived = true;
            }

            // Captured last, after all derivations, so the Source* figures include the filled-in
            // prices.
            line.SourceQuantity = line.Quantity;
            line.SourceUnit = line.Unit;
            line.SourceUnitPriceWithoutVat = line.UnitPriceWithoutVat;
            line.SourceUnitPriceWithVat = line.UnitPriceWithVat;
        }

        private static decimal Round(decimal value)
        {
            // Rounds to the cent with midpoint values going away from zero, e.g. 2.345 becomes
            // 2.35.
            return decimal.Round(value, 2, MidpointRounding.AwayFromZero);
        }
    }
}
