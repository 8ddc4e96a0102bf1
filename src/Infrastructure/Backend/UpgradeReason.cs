/*
 * Reasons to prompt an upgrade, covering running low, a used-up package, the monthly limit and the
 * daily limit.
 */
namespace InvoiceAI.Infrastructure.Backend
{
    /// <summary>
    /// Причина запроса перехода на лицензию: заканчивается или уже закончилась.
    /// </summary>
    public enum UpgradeReason
    {
        RunningLow,

        Exhausted,

        // The monthly package is used up.
        MonthlyExhausted,

        // Today's allowance is close to its limit.
        DailyNearLimit
    }
}
