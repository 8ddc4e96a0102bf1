/*
 * Successful activation outcome: organization and access token read from the top level of the
 * response, plus the license decision parsed from it.
 */
using InvoiceAI.Infrastructure.Licensing;

namespace InvoiceAI.Infrastructure.Backend
{
    public sealed class PluginActivationResult
    {
        public string OrganizationId { get; set; }
        public string Organization { get; set; }
        public string AccessToken { get; set; }
        public LicenseDecision License { get; set; }
    }
}
