/*
 * Turns an OCR tariff status into a one-line indicator text and a traffic-light color. The text
 * always describes the daily allowance, and it adds a monthly part when a monthly plan is present.
 * The color reflects whichever limit, daily or monthly, has the smaller remaining share.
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
            var text = daily.RemainingUnits.HasValue
                ? Strings.Format("Import_OcrUnitsRemaining", daily.RemainingUnits.Value, daily.AllowanceUnits)
                : Strings.Get("Import_OcrUnitsUnlimitedDaily");
            // The reset countdown is added only when the daily units are used up, a reset time is
            // known, and that time is still in the future.
            if (daily.RemainingUnits.HasValue && daily.RemainingUnits.Value <= 0
                && daily.WindowResetsAt.HasValue)
            {
                var wait = daily.WindowResetsAt.Value - now;
                if (wait > TimeSpan.Zero)
                    text += " " + Strings.Format("Import_OcrUnitsResetsIn", (int)wait.TotalHours, wait.Minutes);
            }
            if (tariff.Monthly != null)
            {
                var monthly = tariff.Monthly;
                // An expired subscription replaces the unit count. Otherwise the remaining units
                // are shown against the allowance plus top-up units.
                var monthlyText = monthly.Expired
                    ? Strings.Get("Import_OcrMonthlySubscriptionExpired")
                    : monthly.RemainingUnits.HasValue
                        ? Strings.Format(
                            "Import_OcrMonthlyUnitsRemaining",
                            monthly.RemainingUnits.Value,
                            monthly.AllowanceUnits + monthly.TopupUnits)
                        : Strings.Get("Import_OcrMonthlyUnlimited");
                text += " " + monthlyText;
            }
            return text;
        }

        public static Color Color(OcrTariffStatus tariff)
        {
            if (tariff.Monthly != null && tariff.Monthly.Expired)
                return System.Drawing.Color.Firebrick;

            double? fraction = Fraction(tariff.Daily.RemainingUnits, tariff.Daily.AllowanceUnits);
            if (tariff.Monthly != null)
            {
                var monthly = Fraction(tariff.Monthly.RemainingUnits, tariff.Monthly.AllowanceUnits + tariff.Monthly.TopupUnits);
                // The smaller fraction wins, so a limit that is nearly spent sets the color even
                // if the other limit has plenty left.
                if (monthly.HasValue && (!fraction.HasValue || monthly.Value < fraction.Value))
                    fraction = monthly;
            }
            if (!fraction.HasValue) return System.Drawing.Color.SeaGreen;
            if (fraction.Value <= 0) return System.Drawing.Color.Firebrick;
            // For example, 15 remaining of 100 gives 0.15, which is 0.2 or less, so the color is
            // DarkOrange. Unlimited or unknown limits stay SeaGreen.
            return fraction.Value <= 0.2 ? System.Drawing.Color.DarkOrange : System.Drawing.Color.SeaGreen;
        }

        private static double? Fraction(double? remaining, double allowance)
        {
            // The result is null when nothing remaining is reported or the allowance is zero or
            // negative. This avoids a division by zero and treats such a limit as unconstrained.
            return allowance > 0 && remaining.HasValue ? remaining.Value / allowance : (double?)null;
        }
    }
}
