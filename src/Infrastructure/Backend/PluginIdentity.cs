using System.Reflection;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Infrastructure.Update;

namespace InvoiceAI.Infrastructure.Backend
{
    /// <summary>
    /// What this workstation tells the server about what it is running and what it is installed against,
    /// attached to every call, so an operator can answer "which plugin, against which BackOffice, for
    /// which chain" from one query instead of by asking around. Informational only — it never changes
    /// what the server does with the call, and the licence already says which company is <em>allowed</em>
    /// the service.
    /// </summary>
    internal sealed class PluginIdentity
    {
        /// <summary>
        /// Null strings become "" and a null Syrve becomes SyrveIdentity.Empty, so the header code
        /// reads every member without null checks.
        /// </summary>
        public PluginIdentity(string pluginVersion, string backOfficeVersion, SyrveIdentity syrve)
        {
            PluginVersion = pluginVersion ?? "";
            BackOfficeVersion = backOfficeVersion ?? "";
            Syrve = syrve ?? SyrveIdentity.Empty;
        }

        public string PluginVersion { get; }

        public string BackOfficeVersion { get; }

        public SyrveIdentity Syrve { get; }
    }

    /// <summary>
    /// Reads <see cref="PluginIdentity"/> at most once per short window. It is needed on nearly every
    /// call the plugin makes, and the chain's intro codes cannot change while the process is running.
    /// </summary>
    internal sealed class SdkPluginIdentityProvider : IPluginIdentityProvider
    {
        /// <summary>
        /// The comparison is inclusive. If a value is cached at t=0, a call at t=30s reuses it, and
        /// a call at t=31s reads again.
        /// </summary>
        private static readonly System.TimeSpan CacheLifetime = System.TimeSpan.FromSeconds(30);

        /// <summary>
        /// The clock is injected, so expiry follows whatever time source the constructor is given.
        /// The shared instance uses UTC.
        /// </summary>
        public static readonly SdkPluginIdentityProvider Shared = new SdkPluginIdentityProvider(
            SdkSyrveIdentityReader.Create(),
            () => System.DateTime.UtcNow);

        private readonly ISyrveIdentityReader _reader;
        private readonly System.Func<System.DateTime> _clock;

        private PluginIdentity _cached;
        private System.DateTime _cachedAt;
        private readonly object _gate = new object();

        public SdkPluginIdentityProvider(
            ISyrveIdentityReader reader,
            System.Func<System.DateTime> clock)
        {
            _reader = reader;
            _clock = clock;
        }

        public PluginIdentity Current()
        {
            var now = _clock();
            lock (_gate)
            {
                if (_cached != null && now - _cachedAt <= CacheLifetime)
                {
                    return _cached;
                }
            }

            // The read runs outside the lock, so callers are not held while the SDK is queried.
            // Callers that arrive together after expiry may each read, and whichever stores last
            // wins.
            var identity = new PluginIdentity(
                PluginUpdateService.CurrentVersion.ToString(),
                ReadBackOfficeVersion(),
                _reader.Read());

            lock (_gate)
            {
                _cached = identity;
                // The timestamp is taken before the read, so the window counts from when the read
                // began, not when it finished.
                _cachedAt = now;
            }

            return identity;
        }

        private static string ReadBackOfficeVersion()
        {
            try
            {
                // With no entry assembly this yields "". Set then omits the header rather than
                // sending it empty.
                return Assembly.GetEntryAssembly()?.GetName().Version.ToString() ?? "";
            }
            catch
            {
                // The plugin must start even where the version is not to be had.
                return "";
            }
        }
    }
}
