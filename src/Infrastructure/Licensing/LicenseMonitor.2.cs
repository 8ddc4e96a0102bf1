/*
 * Keeps a process-wide license decision current by polling on a one-shot timer and publishing each
 * result through Changed. Start runs the first check at once. Each poll re-arms the timer for 15
 * minutes after a server-confirmed Active result, and for 1 minute otherwise. CheckAsync loads the
 * current company's settings and asks the backend. If that throws, it falls back to the last saved
 * confirmation, provided it is under 24 hours old and not expired. Only server-confirmed Active
 * results refresh that saved confirmation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Localization;

namespace InvoiceAI.Infrastructure.Licensing
{
    public static class LicenseMonitor
    {
        /// <summary>
        /// Guards _timer between Start replacing it and PollAsync re-arming it.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan DegradedPollInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Unavailable until the first check finishes, so AllowsOcr denies until then.
        /// </summary>
        public static LicenseDecision Current { get; private set; } = new LicenseDecision
        {
            State = LicenseState.Unavailable, Message = Strings.Get("License_NotYetChecked")
        };
        public static event Action<LicenseDecision>? Changed;

        private static Timer? _timer;
        /// <summary>
        /// 0 or 1, swapped with Interlocked, so at most one check runs at a time.
        /// </summary>
        private static int _isChecking;

        public static void Start()
        {
            lock (Sync)
            {
                _timer?.Dispose();
                // A zero due time with an infinite period fires exactly once. PollAsync re-arms
                // the timer after each check, so timed checks never overlap.
                _timer = new Timer(_ => PollAsync(), null,
                    TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            }
        }

        private static async Task PollAsync()
        {
            var decision = await CheckAsync().ConfigureAwait(false);
            // Local grace counts as degraded, so an offline terminal retries every minute.
            var nextDelay = decision.State == LicenseState.Active && decision.Source != LicenseSource.LocalGrace
                ? PollInterval
                : DegradedPollInterval;
            lock (Sync) _timer?.Change(nextDelay, Timeout.InfiniteTimeSpan);
        }

        public static async Task<LicenseDecision> CheckAsync()
        {
            // A concurrent caller gets the last published decision instead of starting a second
            // check.
            if (Interlocked.Exchange(ref _isChecking, 1) == 1)
            {
                return Current;
            }

            try
            {
                var settings = InvoiceSettings.Load(CurrentCompany.Id);
                LicenseDecision decision;
                if (string.IsNullOrWhiteSpace(settings.OrganizationId)
                    || string.IsNullOrWhiteSpace(settings.OrganizationApiKey))
                {
                    decision = new LicenseDecision
                    {
                        State = LicenseState.Unavailable,
                        Message = Strings.Get("License_NotActivated")
                    };
                }
                else
                {
                    try
                    {
                        var client = new BackendClient(
                            settings.BackendBaseUrl,
                            settings.OrganizationApiKey);
                        decision = await client.CheckPluginLicenseAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                        // Any failure of the backend call lands here, whether in construction,
                        // network or response handling.
                        decision = BuildOfflineFallback(settings)
                            ?? new LicenseDecision
                            {
                                State = LicenseState.Unavailable,
                                Message = Strings.Get("License_ServerCheckFailed")
                            };
                    }
                }

                // LocalGrace is excluded because saving it would move LastLicenseConfirmedAt
                // forward, and the 24-hour grace window would then never run out.
                if (decision.State == LicenseState.Active
                    && decision.Source != LicenseSource.LocalGrace)
                {
                    settings.LastLicenseConfirmedAt = DateTimeOffset.UtcNow;
                    settings.LastLicenseExpiration = decision.Expiration;
                    // A save failure is only logged, so the decision is still published.
                    TrySave(settings);
                }

                Current = decision;
                // Subscribers run on the thread doing the check, which may be a timer thread.
                Changed?.Invoke(decision);
                return decision;
            }
            finally
            {
                Interlocked.Exchange(ref _isChecking, 0);
            }
        }

        internal static LicenseDecision? BuildOfflineFallback(InvoiceSettings settings)
        {
            if (!settings.LastLicenseConfirmedAt.HasValue)
            {
                return null;
            }

            var now = DateTimeOffset.UtcNow;
            // Confirmed 20 hours ago stays within grace; confirmed 25 hours ago returns null.
            if (now - settings.LastLicenseConfirmedAt.Value > OfflineGraceWindow)
            {
                return null;
            }
            // An unknown expiration does not block grace; only a known, passed one does.
            if (settings.LastLicenseExpiration.HasValue
                && settings.LastLicenseExpiration.Value <= now)
            {
                return null;
            }

            // PaidUntil stays null, so Urgency reports None and Notice shows the local-grace text
            // with Expiration.
            return new LicenseDecision
            {
                State = LicenseState.Active,
                Source = LicenseSource.LocalGrace,
                Expiration = settings.LastLicenseExpiration,
                IsCached = true
            };
        }

        private static readonly TimeSpan OfflineGraceWindow = TimeSpan.FromHours(24);

        private static void TrySave(InvoiceSettings settings)
        {
            try { settings.Save(); }
            catch (Exception error)
            {
                System.Diagnostics.Trace.TraceWarning(
                    "Invoice AI could not save the license cache: " + error.Message);
            }
        }
    }
}
