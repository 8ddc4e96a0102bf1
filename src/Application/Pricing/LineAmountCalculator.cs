/*
 * Keeps one invoice line's prices, totals and VAT consistent after the operator edits a single
 * field, deriving the rest in a fixed order. Edited totals give unit prices, then the VAT rate
 * converts one unit price into the other, then quantity gives both totals. The totals give the VAT
 * amount, and finally the with-VAT values are copied into the general UnitPrice and Total. Every
 * derived amount is rounded to two places, half away from zero.
 */
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Pricing
{
    public static class LineAmountCalculator
    {
        public static void Recalculate(ParsedLine line, string changedField)
        {
            if (changedField != nameof(ParsedLine.Quantity)
                && changedField != nameof(ParsedLine.UnitPriceWithoutVat)
                && changedField != nameof(ParsedLine.UnitPriceWithVat)
                && changedField != nameof(ParsedLine.VatRate)
                && changedField != nameof(ParsedLine.TotalWithoutVat)
                && changedField != nameof(ParsedLine.TotalWithVat)
                && changedField != nameof(ParsedLine.VatAmount))
            {
                // Any other field name, null included, leaves the line untouched.
                return;
            }

            // Если изменили итог или сумму НДС — пересчитываем цены за единицу
            if (line.Quantity.HasValue && line.Quantity.Value != 0)
            {
                // A missing or zero quantity skips this division. Example: TotalWithoutVat 100
                // over Quantity 3 gives 33.33, and the totals step then turns the total into
                // 99.99.
                if (changedField == nameof(ParsedLine.TotalWithoutVat) && line.TotalWithoutVat.HasValue)
                    line.UnitPriceWithoutVat = Round(line.TotalWithoutVat.Value / line.Quantity.Value);
                else if (changedField == nameof(ParsedLine.TotalWithVat) && line.TotalWithVat.HasValue)
                    line.UnitPriceWithVat = Round(line.TotalWithVat.Value / line.Quantity.Value);
                else if (changedField == nameof(ParsedLine.VatAmount) && line.VatAmount.HasValue)
                {
                    // The gross unit price is the net total plus the new VAT, spread over the
                    // quantity; without a net total nothing changes here.
                    if (line.TotalWithoutVat.HasValue)
                        line.UnitPriceWithVat = Round((line.TotalWithoutVat.Value + line.VatAmount.Value) / line.Quantity.Value);
                }
            }

            // По ставке НДС пересчитываем одну цену за единицу из другой
            if (changedField != nameof(ParsedLine.VatAmount) && line.VatRate.HasValue)
            {
                // Rate 20 gives 1.2. A rate of -100 or below gives a non-positive multiplier and
                // skips the conversion.
                var vatMultiplier = 1 + line.VatRate.Value / 100m;
                if (vatMultiplier > 0)
                {
                    // The net price drives only when a net field was edited; after any other edit
                    // the gross price drives. Example: 120 at rate 20 gives 100.
                    if ((changedField == nameof(ParsedLine.UnitPriceWithoutVat)
                         || changedField == nameof(ParsedLine.TotalWithoutVat))
                        && line.UnitPriceWithoutVat.HasValue)
                    {
                        line.UnitPriceWithVat = Round(line.UnitPriceWithoutVat.Value * vatMultiplier);
                    }
                    else if (line.UnitPriceWithVat.HasValue)
                    {
                        line.UnitPriceWithoutVat = Round(line.UnitPriceWithVat.Value / vatMultiplier);
                    }
                }
            }

            // Итоги пересчитываем из количества и цен за единицу.
            if (line.Quantity.HasValue)
            {
                if (line.UnitPriceWithoutVat.HasValue)
                    line.TotalWithoutVat = Round(line.Quantity.Value * line.UnitPriceWithoutVat.Value);

                if (line.UnitPriceWithVat.HasValue)
                    line.TotalWithVat = Round(line.Quantity.Value * line.UnitPriceWithVat.Value);
            }

            // This overwrites an edited VAT amount with the difference of the rounded totals.
            if (line.TotalWithVat.HasValue && line.TotalWithoutVat.HasValue)
                line.VatAmount = line.TotalWithVat.Value - line.TotalWithoutVat.Value;

            // Синхронизируем общие поля
            line.UnitPrice = line.UnitPriceWithVat;
            line.Total = line.TotalWithVat;
        }

        private static decimal Round(decimal value)
        {
            return decimal.Round(value, 2, System.MidpointRounding.AwayFromZero);
        }
    }
}
