using System;
using System.Threading;
using System.Threading.Tasks;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Infrastructure.AliasDictionary;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Feedback;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Infrastructure.Workstation;

namespace InvoiceAI.Infrastructure.Licensing
{
    /// <summary>
    /// File overview:
    /// - Owns the plugin's background license check/recheck lifecycle.
    /// - Stores the latest effective license decision for OCR gating and main-view status presentation.
    /// - Exposes plain license data; status text is rendered by the main view from that data.
    /// </summary>
    public static class LicenseMonitor
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Used only after a confirmed Active answer that did not come from local grace.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(15);
        // A non-active answer repeats sooner.
        private static readonly TimeSpan DegradedPollInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Measured from the last confirmed Active check. Example: confirmed at 10:00 UTC, grace
        /// holds until 10:00 UTC the next day inclusive.
        /// </summary>
        private static readonly TimeSpan OfflineGraceWindow = TimeSpan.FromHours(24);

        private static Timer _timer;
        private static int _isChecking;

        /// <summary>
        /// Non-active until the first check ends, so OCR stays blocked until then.
        /// </summary>
        public static LicenseDecision Current { get; private set; } = new LicenseDecision
        {
            State = LicenseState.Unavailable,
            Message = Localization.Strings.Get("License_NotYetChecked")
        };

        public static event Action<LicenseDecision> Changed;

        /// <summary>
        /// Starts the license check immediately, then keeps rechecking during the plugin's uptime.
        /// </summary>
        public static void Start()
        {
            lock (Sync)
            {
                _timer?.Dispose();
                // One-shot and due at once. PollAsync re-arms it only after a check ends, so timed
                // checks never overlap.
                _timer = new Timer(_ => { _ = PollAsync(); }, null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            }
        }

        private static async Task PollAsync()
        {
            var decision = await CheckAsync().ConfigureAwait(false);
            // A grace-period Active still counts as degraded and is retried every minute.
            var activeConfirmed = decision.State == LicenseState.Active && decision.Source != LicenseSource.LocalGrace;
            var interval = activeConfirmed ? PollInterval : DegradedPollInterval;
            lock (Sync)
            {
                _timer?.Change(interval, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Evaluates license state from organization settings, validating a saved API key if one is
        /// present, and returns the decision to call sites. A check already running returns the current decision.
        /// </summary>
        public static async Task<LicenseDecision> CheckAsync()
        {
            // Concurrent callers get the previous decision at once rather than waiting for this
            // check.
            if (Interlocked.Exchange(ref _isChecking, 1) == 1)
            {
                return Current;
            }
            try
            {
                var settings = InvoiceSettings.Load(CurrentCompany.Id);
                LicenseDecision decision;
                // Without organization id and key no request is made at all.
                if (string.IsNullOrWhiteSpace(settings.OrganizationId) || string.IsNullOrWhiteSpace(settings.OrganizationApiKey))
                {
                    decision = new LicenseDecision
                    {
                        State = LicenseState.Unavailable,
                        Message = Localization.Strings.Get("License_NotActivated")
                    };
                }
                else
                {
                    try
                    {
                        var backend = new BackendClient(settings.BackendBaseUrl, settings.OrganizationApiKey);
                        decision = await backend.CheckPluginLicenseAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                        // The backend is unreachable: fall back to the last confirmed-active answer while
                        // the local grace window lasts.
                        decision = BuildOfflineFallback(settings) ?? new LicenseDecision
                        {
                            State = LicenseState.Unavailable,
                            Message = Localization.Strings.Get("License_ServerCheckFailed")
                        };
                    }
                }

                // Record a confirmed-active backend answer as the latest "we checked" point in time,
                // together with the expiration we saw. Locally restored snapshots stay detectable
                // via Source = LocalGrace so they do not extend the grace window by accident.
                if (decision.State == LicenseState.Active && decision.Source != LicenseSource.LocalGrace)
                {
                    settings.LastLicenseConfirmedAt = DateTimeOffset.UtcNow;
                    // A null expiration is stored as is; the offline fallback then skips its
                    // expiry test.
                    settings.LastLicenseExpiration = decision.Expiration;
                    TrySave(settings);
                }

                // Observers run before Current and Changed are updated. Each one logs its own
                // exceptions instead of throwing.
                ObserveMatchFeedback(TelemetryGate.Shared, settings.OrganizationId, decision);
                ObserveAliasDictionary(AliasDictionaryHub.Shared, settings, decision);
                ObserveEnvironment(EnvironmentReporter.Shared, settings, decision);
                Current = decision;
                // Handlers run on the thread that finished the check, usually a thread-pool
                // thread, not the UI thread.
                Changed?.Invoke(decision);
                return decision;
            }
            finally
            {
                Interlocked.Exchange(ref _isChecking, 0);
            }
        }

        /// <summary>
        /// Remembers the organization's matching feedback switch. A grace-window or cached answer says nothing about it.
        /// </summary>
        internal static void ObserveMatchFeedback(TelemetryGate gate, string organizationId, LicenseDecision decision)
        {
            if (decision.Source == LicenseSource.LocalGrace || decision.IsCached)
            {
                return;
            }
            try
            {
                gate.Observe(organizationId, decision.MatchFeedbackEnabled);
            }
            catch (Exception ex)
            {
                AppLog.Warn("License", "could not remember the matching feedback setting", ex);
            }
        }

        private static bool IsFreshServerAnswer(LicenseDecision decision)
        {
            // BuildOfflineFallback never sets FromServer, so grace decisions fail this test on
            // that flag alone.
            return decision.FromServer && decision.Source != LicenseSource.LocalGrace && !decision.IsCached;
        }

        internal static void ObserveAliasDictionary(AliasDictionaryHub hub, InvoiceSettings settings, LicenseDecision decision)
        {
            if (!IsFreshServerAnswer(decision))
            {
                return;
            }
            try
            {
                // The client is built only if the hub calls the factory. The task is not awaited,
                // so this catch sees only synchronous throws.
                _ = hub.ObserveAsync(decision.AliasDictionary, () => new BackendAliasDictionaryTransport(new BackendClient(settings.BackendBaseUrl, settings.OrganizationApiKey)));
            }
            catch (Exception ex)
            {
                AppLog.Warn("License", "could not pass the dictionary announcement on", ex);
            }
        }

        internal static void ObserveEnvironment(EnvironmentReporter reporter, InvoiceSettings settings, LicenseDecision decision)
        {
            if (!IsFreshServerAnswer(decision))
            {
                return;
            }
            try
            {
                _ = reporter.ReportAsync(EnvironmentScope(settings), () => new BackendEnvironmentTransport(new BackendClient(settings.BackendBaseUrl, settings.OrganizationApiKey)));
            }
            catch (Exception ex)
            {
                AppLog.Warn("License", "could not pass the workstation environment on", ex);
            }
        }

        // The scope is the workstation's server binding (URL + API key).
        internal static string EnvironmentScope(InvoiceSettings settings)
        {
            // A change of either the URL or the key gives a new scope.
            return settings.BackendBaseUrl + "\n" + settings.OrganizationApiKey;
        }

        /// <summary>
        /// Builds a degraded-but-honest decision from the last confirmed-active backend answer
        /// (cached expiration), provided the local grace window has not run out and the cached
        /// expiration has not passed. Returns null otherwise so the caller can fall back to "Unavailable".
        /// </summary>
        internal static LicenseDecision BuildOfflineFallback(InvoiceSettings settings)
        {
            if (settings.LastLicenseConfirmedAt == null)
            {
                return null;
            }
            var now = DateTimeOffset.UtcNow;
            // Strictly greater: exactly 24 hours after confirmation still grants grace.
            if (now - settings.LastLicenseConfirmedAt.Value > OfflineGraceWindow)
            {
                return null;
            }
            // A cached expiry at or before now ends grace even inside the 24-hour window.
            if (settings.LastLicenseExpiration != null && settings.LastLicenseExpiration.Value <= now)
            {
                return null;
            }

            // PaidUntil stays unset, so urgency is None and the notice shows the cached
            // Expiration.
            return new LicenseDecision
            {
                State = LicenseState.Active,
                Source = LicenseSource.LocalGrace,
                Expiration = settings.LastLicenseExpiration,
                IsCached = true
            };
        }

        /// <summary>
        /// A failed save only logs. The cached confirmation then may not exist for a later offline
        /// fallback.
        /// </summary>
        private static void TrySave(InvoiceSettings settings)
        {
            try
            {
                settings.Save();
            }
            catch (Exception ex)
            {
                AppLog.Warn("License", "could not save the license cache", ex);
            }
        }
    }
}
