using System;

namespace InvoiceAI.Application.Pricing
{
    /// <summary>
    /// Compares an item's current invoice price against the price last learned for the
    /// same product and returns a short, user-facing note only when the move reaches
    /// the threshold.
    /// </summary>
    public static class PriceChangeChecker
    {
        /// <summary>
        /// Returns null when there's nothing meaningful to report (no prior price to
        /// compare against, a zero/invalid prior price, or a move smaller than
        /// <paramref name="thresholdPercent"/>); otherwise a short warning.
        /// </summary>
        public static string Check(decimal? lastPrice, decimal? currentPrice, int thresholdPercent)
        {
            if (!lastPrice.HasValue || !currentPrice.HasValue)
                return null;
            // A non-positive prior price, where percentages are meaningless, or a non-positive
            // threshold turns the check off.
            if (lastPrice.Value <= decimal.Zero || thresholdPercent <= 0)
                return null;

            // Example: from 100 to 112 is +12%, which gives a warning at a threshold of 10.
            decimal percentChange = (currentPrice.Value - lastPrice.Value) / lastPrice.Value * 100m;
            // A move exactly at the threshold is reported.
            if (Math.Abs(percentChange) < thresholdPercent)
                return null;

            string direction = Localization.Strings.Get(
                percentChange > decimal.Zero ? "Price_Increased" : "Price_Decreased");

            return Localization.Strings.Format("Price_ChangeMessage",
                direction,
                Math.Abs(percentChange).ToString("0.#"),
                lastPrice.Value.ToString("0.##"),
                currentPrice.Value.ToString("0.##"));
        }
    }
}
