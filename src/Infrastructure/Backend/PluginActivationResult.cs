using InvoiceAI.Infrastructure.Licensing;

namespace InvoiceAI.Infrastructure.Backend
{
    /// <summary>
    /// Plain settable holder with no validation. Any of the strings may be null.
    /// </summary>
    public sealed class PluginActivationResult
    {
        public string OrganizationId { get; set; }
        public string Organization { get; set; }
        public string AccessToken { get; set; }

        /// <summary>
        /// The signed envelope's consequences, or <c>null</c> when there was none to look at (a 2.x
        /// platform) — in which case the caller must keep whatever licence it already holds.
        /// </summary>
        public LicenseDecision License { get; set; }
    }
}
