/*
 * Sends a snapshot of the workstation environment to a backend, but only when it has changed since
 * the last accepted send. Each call first checks a hold window and a one-at-a-time guard. It then
 * serializes a fresh snapshot and skips it if both scope and payload equal the last accepted pair;
 * otherwise it sends through a transport created on demand. An accepted send records the pair, a
 * not-supported outcome stops reporting for good, and any other outcome or exception pauses
 * reports for ten minutes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Application.Workstation;
using InvoiceAI.Infrastructure.Backend;

namespace InvoiceAI.Infrastructure.Workstation
{
    public sealed class EnvironmentReporter
    {
        public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Process-wide instance that collects from the real system probe and reads the UTC clock;
        /// it is built on the first read of Shared.
        /// </summary>
        private static readonly Lazy<EnvironmentReporter> SharedInstance = new Lazy<EnvironmentReporter>(() =>
            new EnvironmentReporter(
                () => new WorkstationEnvironmentCollector(SystemWorkstationProbe.Instance).Collect(),
                () => DateTime.UtcNow));

        private readonly Func<WorkstationEnvironment> _collect;
        private readonly Func<DateTime> _utcNow;
        private readonly object _gate = new object();

        private string _sentScope;
        private string _sentPayload;
        private bool _unsupported;
        private DateTime _holdUntil = DateTime.MinValue;
        /// <summary>
        /// Holds 1 while a send is in flight and 0 otherwise; it is swapped atomically, so a
        /// concurrent caller returns at once instead of waiting.
        /// </summary>
        private int _sending;

        public EnvironmentReporter(Func<WorkstationEnvironment> collect, Func<DateTime> utcNow)
        {
            _collect = collect ?? throw new ArgumentNullException(nameof(collect));
            _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
        }

        public static EnvironmentReporter Shared => SharedInstance.Value;

        public async Task ReportAsync(string scope, Func<IEnvironmentTransport> transport)
        {
            lock (_gate)
            {
                if (_unsupported || _utcNow() < _holdUntil)
                    return;
            }

            if (Interlocked.Exchange(ref _sending, 1) == 1)
                return;

            try
            {
                // Collecting inside the try means a failing collector also starts the hold and
                // gets logged.
                var payload = WorkstationEnvironmentPayload.Serialize(_collect());

                lock (_gate)
                {
                    // The finally block still clears the in-flight flag on this early return.
                    if (scope == _sentScope && payload == _sentPayload)
                        return;
                }

                var outcome = await transport().SendAsync(payload).ConfigureAwait(false);

                lock (_gate)
                {
                    switch (outcome)
                    {
                        case EnvironmentSendOutcome.Accepted:
                            _sentScope = scope;
                            _sentPayload = payload;
                            break;
                        case EnvironmentSendOutcome.NotSupported:
                            _unsupported = true;
                            break;
                        default:
                            Hold();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                lock (_gate)
                    Hold();
                AppLog.Warn("Environment", "could not report the workstation environment", ex);
            }
            finally
            {
                Interlocked.Exchange(ref _sending, 0);
            }
        }

        private void Hold()
        {
            // Example: a failure at time T sets the hold to T plus 10 minutes, and ReportAsync
            // calls before then return without collecting anything.
            _holdUntil = _utcNow() + RetryAfterFailure;
        }
    }
}
