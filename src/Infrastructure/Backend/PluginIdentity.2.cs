/*
 * Gathers the plugin version, the host application version and the identity returned by the
 * injected reader, caches them briefly and writes them onto HTTP request headers.
 * SdkPluginIdentityProvider rebuilds a PluginIdentity at most once per 30-second window of its
 * injected clock, except when concurrent callers race after expiry. PluginIdentityHeaders.Apply
 * turns a snapshot into X- headers and replaces any earlier values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.Versioning;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Infrastructure.Update;

namespace InvoiceAI.Infrastructure.Backend
{
    internal sealed class PluginIdentity
    {
        public string PluginVersion { get; }
        public string BackOfficeVersion { get; }
        public SyrveIdentity Syrve { get; }

        /// <summary>
        /// Nulls become empty strings or SyrveIdentity.Empty, so header code can read Syrve without
        /// null checks.
        /// </summary>
        public PluginIdentity(string pluginVersion, string backOfficeVersion, SyrveIdentity syrve)
        {
            PluginVersion = pluginVersion ?? "";
            BackOfficeVersion = backOfficeVersion ?? "";
            Syrve = syrve ?? SyrveIdentity.Empty;
        }
    }

    internal sealed class SdkPluginIdentityProvider : IPluginIdentityProvider
    {
        public static readonly SdkPluginIdentityProvider Shared = new SdkPluginIdentityProvider(
            SdkSyrveIdentityReader.Create(), () => DateTime.UtcNow);

        private static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(30);

        private readonly ISyrveIdentityReader _reader;
        private readonly Func<DateTime> _clock;
        private readonly object _gate = new object();
        private PluginIdentity _cached;
        private DateTime _cachedAt;

        public SdkPluginIdentityProvider(ISyrveIdentityReader reader, Func<DateTime> clock)
        {
            _reader = reader;
            _clock = clock;
        }

        /// <summary>
        /// The cache check and the store each take the lock, but the identity is built outside it,
        /// so concurrent callers after expiry may each read and the last store wins. Age is
        /// measured from the clock value taken before the read; with the inclusive comparison, an
        /// entry stored at 0 s is reused at exactly 30 s and rebuilt at 31 s.
        /// </summary>
        public PluginIdentity Current()
        {
            var now = _clock();
            lock (_gate)
            {
                if (_cached != null && now - _cachedAt <= CacheLifetime) return _cached;
            }

            var identity = new PluginIdentity(
                PluginUpdateService.CurrentVersion.ToString(),
                ReadBackOfficeVersion(),
                _reader.Read());
            lock (_gate)
            {
                _cached = identity;
                _cachedAt = now;
            }
            return identity;
        }

        /// <summary>
        /// Reads the entry assembly's version; a missing entry assembly or any failure gives an
        /// empty string, which Set then leaves out of the headers.
        /// </summary>
        private static string ReadBackOfficeVersion()
        {
            try { return Assembly.GetEntryAssembly()?.GetName().Version.ToString() ?? ""; }
            catch { return ""; }
        }
    }

    internal static class PluginIdentityHeaders
    {
        public const string PluginVersion = "X-Plugin-Version";
        public const string BackOfficeVersion = "X-BackOffice-Version";
        public const string SyrveCrmIds = "X-Syrve-Crm-Ids";
        public const string SyrveCompanyId = "X-Syrve-Company-Id";
        public const string SyrveCompanyName = "X-Syrve-Company-Name";
        public const string SyrveLicenseCompany = "X-Syrve-License-Company";

        public static void Apply(HttpRequestHeaders headers, PluginIdentity identity)
        {
            if (identity == null) return;
            Set(headers, PluginVersion, identity.PluginVersion);
            Set(headers, BackOfficeVersion, identity.BackOfficeVersion);
            Set(headers, SyrveCrmIds, string.Join(",", identity.Syrve.CrmIds));
            Set(headers, SyrveCompanyId, identity.Syrve.CompanyId);

            // Percent-encoding keeps company names with non-ASCII characters valid as HTTP header values.
            Set(headers, SyrveCompanyName, Uri.EscapeDataString(identity.Syrve.CompanyName));
            Set(headers, SyrveLicenseCompany, Uri.EscapeDataString(identity.Syrve.LicenseCompanyName));
        }

        /// <summary>
        /// Removing first makes repeated Apply calls replace values instead of appending, and an
        /// empty value leaves the header absent.
        /// </summary>
        private static void Set(HttpRequestHeaders headers, string name, string value)
        {
            headers.Remove(name);
            if (!string.IsNullOrEmpty(value)) headers.TryAddWithoutValidation(name, value);
        }
    }
}
