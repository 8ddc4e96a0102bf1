using System;
using InvoiceAI.Application.AliasDictionary;

namespace InvoiceAI.Infrastructure.Licensing
{
    /// <summary>
    /// Final InvoiceAI license decision shared by plugin logic and UI status presentation.
    /// </summary>
    public sealed class LicenseDecision
    {
        /// <summary>
        /// Only Active allows OCR.
        /// </summary>
        public LicenseState State { get; set; }

        /// <summary>
        /// Provider status code. Examples: Syrve `200/202/203`.
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// User-facing denial reason or short status text when present.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// License validity end, cached locally for the offline grace window.
        /// </summary>
        public DateTimeOffset? Expiration { get; set; }

        /// <summary>
        /// LocalGrace marks an offline fallback built from the cached answer. Such decisions never
        /// refresh that cache.
        /// </summary>
        public LicenseSource Source { get; set; }

        /// <summary>
        /// Paid-until used by the main-view license label and notices.
        /// </summary>
        public DateTimeOffset? PaidUntil { get; set; }

        /// <summary>
        /// Shown in the grace notice when PaymentRequired is set and the state is not Denied.
        /// </summary>
        public DateTimeOffset? GraceUntil { get; set; }

        /// <summary>
        /// Read only together with an InternalFallback source, to show the internal fallback
        /// notice.
        /// </summary>
        public LicenseState? ExternalState { get; set; }

        /// <summary>
        /// With Denied it blocks with the payment-overdue notice; otherwise it forces grace-period
        /// urgency.
        /// </summary>
        public bool PaymentRequired { get; set; }

        /// <summary>
        /// Cached decisions are not passed to the matching feedback, dictionary or environment
        /// observers.
        /// </summary>
        public bool IsCached { get; set; }

        /// <summary>
        /// Whether the organization has the matching feedback feature on or off; absent when the server does not say.
        /// </summary>
        public bool? MatchFeedbackEnabled { get; set; }

        /// <summary>
        /// The id of a survey the server asks to show, else nothing.
        /// </summary>
        public string PendingSurveyId { get; set; }

        /// <summary>
        /// The id of a report reply the server asks to show, else nothing.
        /// </summary>
        public string PendingReportReplyId { get; set; }

        /// <summary>
        /// The server's announcement of the shared transliteration dictionary.
        /// </summary>
        public AliasAnnouncement AliasDictionary { get; set; }

        /// <summary>
        /// True only when this decision carries the backend's answer, not a local fallback.
        /// </summary>
        public bool FromServer { get; set; }
    }
}
