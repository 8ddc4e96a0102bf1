/*
 * Compares the current price with the last known one and returns a localized message once the
 * change reaches thresholdPercent, or null otherwise.
 */
using System;
using InvoiceAI.Localization;

namespace InvoiceAI.Application.Pricing
{
    public static class PriceChangeChecker
    {
        public static string Check(decimal? lastPrice, decimal? currentPrice, int thresholdPercent)
        {
            if (!lastPrice.HasValue || !currentPrice.HasValue)
            {
                return null;
            }

            if (lastPrice.Value <= 0 || thresholdPercent <= 0)
            {
                return null;
            }

            var changePercent = ((currentPrice.Value - lastPrice.Value) / lastPrice.Value) * 100m;
            // Example: last 100, current 112, threshold 10 gives 12, which reports a rise; exactly
            // 10 also reports.
            if (Math.Abs(changePercent) < thresholdPercent)
            {
                return null;
            }

            var direction = changePercent > 0 ? Strings.Get("Price_Increased") : Strings.Get("Price_Decreased");
            return Strings.Format("Price_ChangeMessage",
                direction, Math.Abs(changePercent).ToString("0.#"), lastPrice.Value.ToString("0.##"), currentPrice.Value.ToString("0.##"));
        }
    }
}
