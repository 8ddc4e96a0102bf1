/*
 * Levels of license expiry urgency: none, within a week, within three days, or grace period.
 */
using System.Diagnostics.CodeAnalysis;

namespace InvoiceAI.Infrastructure.Licensing
{
    /// <summary>Насколько близко к окончанию лицензия.</summary>
    public enum PaymentUrgency
    {
        None,
        ExpiresWithinWeek,
        ExpiresWithinThreeDays,
        GracePeriod
    }
}
