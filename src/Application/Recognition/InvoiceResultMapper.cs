using InvoiceAI.Domain;
using InvoiceAI.Localization;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InvoiceAI.Application.Recognition
{
    public sealed class InvoiceResultMapper
    {
        /// <summary>
        /// Converts the recognized invoice body - <c>data</c> of the finished OCR job - into a
        /// <see cref="ParsedInvoice"/>.
        ///
        /// The mapping follows the server's structure; what is done here is presentation:
        /// copying the gross amounts across where the server filled only one of each pair,
        /// working out the missing net and VAT figures, and naming the lines whose VAT rate
        /// could not be resolved.
        /// </summary>
        public ParsedInvoice Map(JObject payload)
        {
            // Both failures surface as FormatException with a localized message.
            if (payload == null)
            {
                throw new FormatException(Strings.Get("Recognition_ServerReturnedNoData"));
            }

            var invoice = payload.ToObject<ParsedInvoice>();
            if (invoice == null)
            {
                throw new FormatException(Strings.Get("Recognition_CouldNotReadData"));
            }

            // Missing lists become empty, so the corrections below and the notes formatter can
            // rely on them.
            invoice.Items = invoice.Items ?? new List<ParsedLine>();
            invoice.Corrections = invoice.Corrections ?? new List<string>();
            invoice.SkippedLines = invoice.SkippedLines ?? new List<string>();

            // Each gross total takes the other when it is missing. Both missing stay null.
            invoice.TotalWithVat = invoice.TotalWithVat ?? invoice.TotalAmount;
            invoice.TotalAmount = invoice.TotalAmount ?? invoice.TotalWithVat;
            // Net is worked out only when gross and VAT are both present, for example 121.00 -
            // 21.00 = 100.00.
            invoice.TotalWithoutVat = invoice.TotalWithoutVat
                ?? (invoice.TotalWithVat.HasValue && invoice.VatAmount.HasValue
                    ? invoice.TotalWithVat.Value - invoice.VatAmount.Value
                    : (decimal?)null);

            // The resolver sees the lines before any of them is filled in below.
            var resolution = VatRateResolver.Resolve(invoice);

            foreach (var line in invoice.Items)
            {
                NormalizeLine(line, resolution);
            }

            // Lines with amounts but no rate that could be resolved are named in the
            // corrections, so the clerk decides.
            foreach (var line in resolution.Unresolved)
            {
                invoice.Corrections.Add(Strings.Format(
                    "Recognition_VatRateUnknown",
                    line.SourceLineNumber?.ToString() ?? "?", line.Name));
            }

            return invoice;
        }

        private static void NormalizeLine(ParsedLine line, VatRateResolution resolution)
        {
            if (line == null)
            {
                return;
            }

            line.UnitPriceWithVat = line.UnitPriceWithVat ?? line.UnitPrice;
            line.UnitPrice = line.UnitPrice ?? line.UnitPriceWithVat;
            line.TotalWithVat = line.TotalWithVat ?? line.Total;
            line.Total = line.Total ?? line.TotalWithVat;

            // Example: 3 × 4.99 gives 14.97. Total then mirrors it.
            if (!line.TotalWithVat.HasValue && line.Quantity.HasValue && line.UnitPriceWithVat.HasValue)
            {
                line.TotalWithVat = Round(line.Quantity.Value * line.UnitPriceWithVat.Value);
            }
            line.Total = line.Total ?? line.TotalWithVat;

            line.TotalWithoutVat = line.TotalWithoutVat
                ?? (line.TotalWithVat.HasValue && line.VatAmount.HasValue
                    ? line.TotalWithVat.Value - line.VatAmount.Value
                    : (decimal?)null);

            // A rate the server sent is kept. A resolved rate is used only for a line with a gross
            // total.
            if (!line.VatRate.HasValue && line.TotalWithVat.HasValue
                && resolution.Rates.TryGetValue(line, out var rate))
            {
                line.VatRate = rate;
            }

            // A net figure becomes a gross one - and back again - only where a rate is known.
            if (line.VatRate.HasValue)
            {
                // Example: 21% gives a factor of 1.21, and 12.10 / 1.21 = 10.00. A rate at or
                // below -100 gives no positive factor and skips the conversions.
                var factor = 1m + line.VatRate.Value / 100m;
                if (factor > 0)
                {
                    if (line.UnitPriceWithoutVat == null && line.UnitPriceWithVat != null)
                    {
                        line.UnitPriceWithoutVat = Round(line.UnitPriceWithVat.Value / factor);
                        line.VatBreakdownDerived = true;
                    }
                    if (line.UnitPriceWithVat == null && line.UnitPriceWithoutVat != null)
                    {
                        line.UnitPriceWithVat = Round(line.UnitPriceWithoutVat.Value * factor);
                        line.VatBreakdownDerived = true;
                    }
                    // Discounts are converted but do not set VatBreakdownDerived.
                    if (line.LineDiscountWithoutVat == null && line.LineDiscountWithVat != null)
                    {
                        line.LineDiscountWithoutVat = Round(line.LineDiscountWithVat.Value / factor);
                    }
                    if (line.LineDiscountWithVat == null && line.LineDiscountWithoutVat != null)
                    {
                        line.LineDiscountWithVat = Round(line.LineDiscountWithoutVat.Value * factor);
                    }
                }
            }

            // A net unit price the invoice did not print is worked out from the two figures that
            // are: a unit price with VAT would keep the VAT in what is shown as a price without it.
            if (line.UnitPriceWithoutVat == null && line.Quantity.GetValueOrDefault() != 0 && line.TotalWithoutVat.HasValue)
            {
                line.UnitPriceWithoutVat = Round(line.TotalWithoutVat.Value / line.Quantity.Value);
            }
            if (line.TotalWithoutVat == null && line.Quantity.HasValue && line.UnitPriceWithoutVat.HasValue)
            {
                line.TotalWithoutVat = Round(line.Quantity.Value * line.UnitPriceWithoutVat.Value);
                line.VatBreakdownDerived = true;
            }
            if (line.VatAmount == null && line.TotalWithVat.HasValue && line.TotalWithoutVat.HasValue)
            {
                line.VatAmount = line.TotalWithVat.Value - line.TotalWithoutVat.Value;
                line.VatBreakdownDerived = true;
            }

            // The quantity, the unit and the two per-unit figures, snapshotted at recognition
            // time.
            line.SourceQuantity = line.Quantity;
            line.SourceUnit = line.Unit;
            line.SourceUnitPriceWithoutVat = line.UnitPriceWithoutVat;
            line.SourceUnitPriceWithVat = line.UnitPriceWithVat;
        }

        /// <summary>
        /// Two places with halves away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
        /// </summary>
        private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    }
}
