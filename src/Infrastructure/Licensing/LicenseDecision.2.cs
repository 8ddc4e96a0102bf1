/*
 * Mutable result of one license check. It is filled by the backend client or the monitor's offline
 * fallback, then read by the access policy to gate OCR and choose notices.
 */
using System;

namespace InvoiceAI.Infrastructure.Licensing
{
    public sealed class LicenseDecision
    {
        public LicenseState State { get; set; }
        public string? Code { get; set; }
        public string? Message { get; set; }
        public DateTimeOffset? Expiration { get; set; }
        public LicenseSource Source { get; set; }
        public DateTimeOffset? PaidUntil { get; set; }
        public DateTimeOffset? GraceUntil { get; set; }
        public LicenseState? ExternalState { get; set; }
        public bool PaymentRequired { get; set; }
        public bool IsCached { get; set; }
    }
}
