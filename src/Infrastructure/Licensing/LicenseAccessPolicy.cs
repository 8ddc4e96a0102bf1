using System;
using InvoiceAI.Localization;

namespace InvoiceAI.Infrastructure.Licensing
{
    /// <summary>
    /// Pure rules behind license presentation and OCR gating.
    /// Consumers are the command layer (block/allow OCR) and the main view (notice text and urgency level).
    /// Keep this class side effect free so the same rules stay testable and easy to reason about.
    /// </summary>
    public static class LicenseAccessPolicy
    {
        /// <summary>
        /// OCR is available only when license evaluation is definitively active.
        /// </summary>
        public static bool AllowsOcr(LicenseDecision decision)
        {
            // Only the state is checked: an Active decision allows OCR whatever its Source,
            // including a local grace answer.
            return decision != null && decision.State == LicenseState.Active;
        }

        /// <summary>
        /// Returns a user-facing message when a license state means "InvoiceAI is unavailable
        /// because the external system is not properly configured". Returns null for any other state.
        ///
        /// Two negative states are caught here:
        /// 1. "Company with provided Syrve Org./Client ID not found" = the company linked to this
        ///    backend API key is missing on the Syrve side.
        /// 2. Backend code 203 = the backend has no working license configuration.
        /// </summary>
        public static string ConfigurationError(LicenseDecision decision)
        {
            if (decision == null || decision.State == LicenseState.Active)
            {
                return null;
            }
            // Exact server text, compared after trimming and ignoring case. Any other wording
            // falls through to the code check.
            if (string.Equals(decision.Message?.Trim(), "Company with provided Syrve Org./Client ID not found", StringComparison.OrdinalIgnoreCase))
            {
                return Strings.Get("License_ExternalCompanyNotConfigured");
            }
            // Ordinal string comparison; a numeric code of 203 sent in another form does not
            // match.
            if (decision.Code == "203")
            {
                return Strings.Get("License_ExternalLicenseNotConfigured");
            }
            return null;
        }

        /// <summary>
        /// Builds a single user-facing notice message from current decision + current time.
        /// </summary>
        public static string Notice(LicenseDecision decision, DateTimeOffset now)
        {
            if (decision == null)
            {
                return Strings.Get("License_CheckFailed");
            }

            // Checked before the configuration errors, so an unpaid denial shows the payment
            // notice even if the company is also unconfigured.
            if (decision.State == LicenseState.Denied && decision.PaymentRequired)
            {
                return Strings.Get("License_PaymentOverdueBlocked");
            }

            var configError = ConfigurationError(decision);
            if (configError != null)
            {
                return configError;
            }

            if (decision.State == LicenseState.Denied)
            {
                // The server's own denial text takes precedence over the generic blocked message.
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
            }
            if (decision.Source == LicenseSource.InternalFallback && decision.ExternalState == LicenseState.Unavailable)
            {
                return Strings.Format("License_InternalFallbackActive", FormatDate(decision.PaidUntil));
            }
            // Offline grace: the cached license expiry stands, so the operator still sees it.
            if (decision.Source == LicenseSource.LocalGrace)
            {
                return Strings.Format("License_LocalGraceActive", FormatDate(decision.Expiration));
            }
            // An Active decision with no urgency and no fallback source gets no notice at all.
            return decision.State == LicenseState.Unavailable
                ? decision.Message ?? Strings.Get("License_CheckFailed")
                : null;
        }

        /// <summary>
        /// Computes shared payment urgency from one decision snapshot and one reference moment.
        /// Using one snapshot guarantees OCR gating and main-view indicator stay consistent.
        /// </summary>
        public static PaymentUrgency Urgency(LicenseDecision decision, DateTimeOffset now)
        {
            if (decision == null || decision.State == LicenseState.Denied)
            {
                return PaymentUrgency.None;
            }

            // A payment demand outranks any paid-until date.
            if (decision.PaymentRequired)
            {
                return PaymentUrgency.GracePeriod;
            }
            if (!decision.PaidUntil.HasValue)
            {
                return PaymentUrgency.None;
            }

            // Boundaries are inclusive: exactly 3 days left counts as three-day urgency, 5 days as
            // within a week, and 8 days or an already passed date as none.
            var remaining = decision.PaidUntil.Value - now;
            if (remaining <= TimeSpan.Zero)
            {
                return PaymentUrgency.None;
            }
            if (remaining <= TimeSpan.FromDays(3))
            {
                return PaymentUrgency.ExpiresWithinThreeDays;
            }
            if (remaining <= TimeSpan.FromDays(7))
            {
                return PaymentUrgency.ExpiresWithinWeek;
            }
            return PaymentUrgency.None;
        }

        /// <summary>
        /// Shared date presentation for the license notices. Local time, current culture.
        /// </summary>
        private static string FormatDate(DateTimeOffset? value)
        {
            // "d" is the short date pattern of the current culture. A missing date shows the
            // unknown-date text instead of failing.
            return value.HasValue ? value.Value.LocalDateTime.ToString("d") : Strings.Get("License_UnknownDate");
        }
    }
}
