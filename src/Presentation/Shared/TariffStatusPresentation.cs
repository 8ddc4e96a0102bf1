/*
 * Turns an OCR tariff status into a localized indicator line and a status color. The text
 * describes the daily quota, adds a reset countdown when the daily units are used up, and appends
 * a monthly part when a monthly plan exists. The color comes from whichever plan has the smaller
 * share of units left.
 */
using System;
using System.Drawing;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.Shared
{
    internal static class TariffStatusPresentation
    {
        public static string IndicatorText(OcrTariffStatus tariff, DateTimeOffset now)
        {
            var daily = tariff.Daily;
            // A daily status without a remaining count is shown as unlimited.
            var text = daily.RemainingUnits.HasValue
                ? Strings.Format("Import_OcrUnitsRemaining", daily.RemainingUnits.Value, daily.AllowanceUnits)
                : Strings.Get("Import_OcrUnitsUnlimitedDaily");

            if (daily.RemainingUnits.HasValue
                && daily.RemainingUnits.Value <= 0
                && daily.WindowResetsAt.HasValue)
            {
                // The countdown is shown only when the reset time lies in the future. Hours come
                // from TotalHours and are not capped at a day, so 26 h 5 min shows as 26 and 5.
                var until = daily.WindowResetsAt.Value - now;
                if (until > TimeSpan.Zero)
                {
                    text += " " + Strings.Format(
                        "Import_OcrUnitsResetsIn", (int)until.TotalHours, until.Minutes);
                }
            }

            if (tariff.Monthly != null)
            {
                var monthly = tariff.Monthly;
                // Expiry takes precedence. Otherwise the remaining units are shown against the
                // allowance plus top-ups, and a missing count means unlimited.
                var part = monthly.Expired
                    ? Strings.Get("Import_OcrMonthlySubscriptionExpired")
                    : monthly.RemainingUnits.HasValue
                    ? Strings.Format("Import_OcrMonthlyUnitsRemaining",
                        monthly.RemainingUnits.Value,
                        monthly.AllowanceUnits + monthly.TopupUnits)
                    : Strings.Get("Import_OcrMonthlyUnlimited");
                text += " " + part;
            }
            return text;
        }

        /// <summary>
        /// риск выбирается по тому тарифу, у которого меньше единиц осталось относительно его выделенного объёма
        /// (суточного или месячного). Истёкшая месячная подписка, минуя соотношения единиц, считается исчерпанной
        /// </summary>
        public static Color Color(OcrTariffStatus tariff)
        {
            if (tariff.Monthly != null && tariff.Monthly.Expired) return System.Drawing.Color.Firebrick;

            // Null when a plan is unlimited or has a non-positive allowance, so such a plan never
            // decides the color.
            var fraction = Fraction(tariff.Daily.RemainingUnits, tariff.Daily.AllowanceUnits);
            if (tariff.Monthly != null)
            {
                var monthly = Fraction(
                    tariff.Monthly.RemainingUnits,
                    tariff.Monthly.AllowanceUnits + tariff.Monthly.TopupUnits);
                // The monthly share wins when the daily share is unknown or smaller. For example,
                // daily 0.5 and monthly 0.1 give 0.1, which is DarkOrange.
                if (monthly.HasValue && (!fraction.HasValue || monthly.Value < fraction.Value))
                {
                    fraction = monthly;
                }
            }
            if (!fraction.HasValue) return System.Drawing.Color.SeaGreen;
            // Zero or negative means exhausted, a share up to 0.2 is a warning, and anything above
            // it is fine.
            if (fraction.Value <= 0) return System.Drawing.Color.Firebrick;
            return fraction.Value <= 0.2 ? System.Drawing.Color.DarkOrange : System.Drawing.Color.SeaGreen;
        }

        private static double? Fraction(double? remaining, double allowance)
        {
            if (allowance <= 0 || !remaining.HasValue) return null;
            return remaining.Value / allowance;
        }
    }
}
