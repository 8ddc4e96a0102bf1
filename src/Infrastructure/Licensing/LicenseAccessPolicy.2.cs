/*
 * Turns a license decision into two answers for the UI: whether OCR may run, and which localized
 * notice to show, if any. Notice first handles a missing or denied decision. It then asks Urgency
 * how close payment is. Only when nothing is urgent does it fall back to notices about a fallback
 * source or a failed check.
 */
using System;
using InvoiceAI.Localization;

namespace InvoiceAI.Infrastructure.Licensing
{
    public static class LicenseAccessPolicy
    {
        public static bool AllowsOcr(LicenseDecision? decision)
        {
            // Only the Active state grants OCR, so a null decision, Unavailable or Denied all
            // block it. Offline grace decisions are built as Active, so OCR still runs during
            // local grace.
            return decision?.State == LicenseState.Active;
        }

        public static string? Notice(LicenseDecision? decision, DateTimeOffset now)
        {
            if (decision == null)
            {
                return Strings.Get("License_CheckFailed");
            }

            // This must come before the generic Denied branch, or a denial for non-payment would
            // show the server message instead of the overdue notice.
            if (decision.State == LicenseState.Denied && decision.PaymentRequired)
            {
                return Strings.Get("License_PaymentOverdueBlocked");
            }
            if (decision.State == LicenseState.Denied)
            {
                return decision.Message ?? Strings.Get("License_AccessBlockedFallback");
            }

            switch (Urgency(decision, now))
            {
                case PaymentUrgency.GracePeriod:
                    return Strings.Format("License_GracePeriod", FormatDate(decision.GraceUntil));
                case PaymentUrgency.ExpiresWithinThreeDays:
                    return Strings.Format("License_ExpiringSoon", FormatDate(decision.PaidUntil));
                case PaymentUrgency.ExpiresWithinWeek:
                    return Strings.Format("License_PaidUntil", FormatDate(decision.PaidUntil));
                default:
                    // Reached when no payment is due within a week, when PaidUntil is missing or
                    // already past, or when no date applies.
                    if (decision.Source == LicenseSource.InternalFallback
                        && decision.ExternalState == LicenseState.Unavailable)
                    {
                        return Strings.Format("License_InternalFallbackActive", FormatDate(decision.PaidUntil));
                    }
                    if (decision.Source == LicenseSource.LocalGrace)
                    {
                        return Strings.Format("License_LocalGraceActive", FormatDate(decision.Expiration));
                    }
                    // An Active decision with nothing noteworthy returns null, which means no
                    // notice at all.
                    return decision.State == LicenseState.Unavailable
                        ? decision.Message ?? Strings.Get("License_CheckFailed")
                        : null;
            }
        }

        /// <summary>
        /// PaymentRequired takes precedence over the dates. With PaidUntil at now plus 2.5 days the
        /// result is ExpiresWithinThreeDays. At 5 days it is ExpiresWithinWeek. At 8 days, or at
        /// any time already past, it is None.
        /// </summary>
        public static PaymentUrgency Urgency(LicenseDecision? decision, DateTimeOffset now)
        {
            if (decision == null || decision.State == LicenseState.Denied)
            {
                return PaymentUrgency.None;
            }
            if (decision.PaymentRequired)
            {
                return PaymentUrgency.GracePeriod;
            }
            if (!decision.PaidUntil.HasValue)
            {
                return PaymentUrgency.None;
            }

            var remaining = decision.PaidUntil.Value - now;
            if (remaining <= TimeSpan.Zero)
            {
                return PaymentUrgency.None;
            }
            if (remaining <= TimeSpan.FromDays(3))
            {
                return PaymentUrgency.ExpiresWithinThreeDays;
            }
            return remaining <= TimeSpan.FromDays(7)
                ? PaymentUrgency.ExpiresWithinWeek
                : PaymentUrgency.None;
        }

        private static string FormatDate(DateTimeOffset? value)
        {
            // Short date pattern of the current culture, shown in the machine's local time zone. A
            // missing date gives a localized placeholder.
            return value?.LocalDateTime.ToString("d") ?? Strings.Get("License_UnknownDate");
        }
    }
}
