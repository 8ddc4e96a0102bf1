using System;
using System.Net.Http.Headers;

namespace InvoiceAI.Infrastructure.Backend
{
    internal static class PluginIdentityHeaders
    {
        public const string PluginVersion = "X-Plugin-Version";
        public const string BackOfficeVersion = "X-BackOffice-Version";
        public const string SyrveCrmIds = "X-Syrve-Crm-Ids";
        public const string SyrveCompanyId = "X-Syrve-Company-Id";
        public const string SyrveCompanyName = "X-Syrve-Company-Name";
        public const string SyrveLicenseCompany = "X-Syrve-License-Company";

        /// <summary>
        /// Replaces whatever identity a request already carries. <c>HttpRequestMessage</c> objects are
        /// reused across polling attempts, and additive would let a stale header outlive its request.
        /// </summary>
        public static void Apply(HttpRequestHeaders headers, PluginIdentity identity)
        {
            // A null identity leaves the headers exactly as they were, with nothing removed.
            if (identity == null)
            {
                return;
            }

            Set(headers, PluginVersion, identity.PluginVersion);
            Set(headers, BackOfficeVersion, identity.BackOfficeVersion);

            var syrve = identity.Syrve;
            // An empty CRM id list joins to "", so the header is removed rather than sent blank.
            Set(headers, SyrveCrmIds, string.Join(",", syrve.CrmIds));
            Set(headers, SyrveCompanyId, syrve.CompanyId);

            // Chain names are Cyrillic and a header value cannot carry that. Escaping is what RFC 7230
            // asks of an opaque UTF-8 value, and the server decodes it back.
            Set(headers, SyrveCompanyName, Uri.EscapeDataString(syrve.CompanyName));
            // EscapeDataString percent-encodes the UTF-8 bytes. For example, a space is sent as
            // %20.
            Set(headers, SyrveLicenseCompany, Uri.EscapeDataString(syrve.LicenseCompanyName));
        }

        private static void Set(HttpRequestHeaders headers, string name, string value)
        {
            // Removing first makes every call a replacement. A null or empty value leaves the
            // header absent. TryAddWithoutValidation skips the header-format checks.
            headers.Remove(name);
            if (!string.IsNullOrEmpty(value))
            {
                headers.TryAddWithoutValidation(name, value);
            }
        }
    }
}
