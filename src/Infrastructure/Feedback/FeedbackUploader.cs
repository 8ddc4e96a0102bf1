/*
 * Drains the feedback outbox to the current organization's transport, waiting with a jittered
 * exponential backoff after failures. Wake starts a pass on the thread pool. A pass runs only when
 * no other pass is running and any hold from an earlier failure has elapsed; otherwise it sets a
 * one-shot timer that calls Wake again. The gate decides for each organization whether to purge,
 * wait or send. A retry-later result or an exception ends the pass and sets the next hold.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Application.Feedback;

namespace InvoiceAI.Infrastructure.Feedback
{
    public sealed class BackoffPolicy
    {
        private readonly TimeSpan _first;
        private readonly TimeSpan _cap;
        private readonly Func<double> _random;

        public BackoffPolicy(TimeSpan first, TimeSpan cap, Func<double> random)
        {
            _first = first;
            _cap = cap;
            _random = random ?? throw new ArgumentNullException(nameof(random));
        }

        public static BackoffPolicy Standard()
        {
            return new BackoffPolicy(TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(30), new Random().NextDouble);
        }

        public TimeSpan Next(int consecutiveFailures)
        {
            // Failures 0 and 1 both give exponent 0, and the exponent stops at 20 so the product
            // stays finite.
            var attempt = Math.Min(Math.Max(consecutiveFailures, 1) - 1, 20);
            var grown = _first.Ticks * Math.Pow(2, attempt);
            // With the standard policy, 3 failures give 30 s × 4 = 120 s; 8 failures give 3840 s,
            // which is capped to 30 min.
            var bounded = TimeSpan.FromTicks((long)Math.Min(_cap.Ticks, grown));

            var half = bounded.Ticks / 2;
            // The result lies between half and all of the bounded delay, so 120 s becomes 60 to
            // 120 s.
            return TimeSpan.FromTicks(half + (long)(half * _random()));
        }
    }

    public sealed class FeedbackUploader : IFeedbackWake, IDisposable
    {
        private readonly FeedbackOutbox _outbox;
        private readonly IFeedbackGate _gate;
        private readonly Func<FeedbackTarget> _target;
        private readonly BackoffPolicy _backoff;
        private readonly Func<DateTime> _utcNow;

        private readonly object _timerGate = new object();
        private Timer _timer;
        /// <summary>
        /// 1 while a pass runs, set and cleared with Interlocked so only one pass runs at a time.
        /// </summary>
        private int _running;
        /// <summary>
        /// Reset to zero after any entry is handled, whether sent or refused.
        /// </summary>
        private int _failures;
        /// <summary>
        /// MinValue means no hold, so the first pass never waits.
        /// </summary>
        private DateTime _holdUntil = DateTime.MinValue;
        private bool _disposed;

        public FeedbackUploader(FeedbackOutbox outbox, IFeedbackGate gate, Func<FeedbackTarget> target, BackoffPolicy backoff, Func<DateTime> utcNow = null)
        {
            _outbox = outbox ?? throw new ArgumentNullException(nameof(outbox));
            _gate = gate ?? throw new ArgumentNullException(nameof(gate));
            _target = target ?? throw new ArgumentNullException(nameof(target));
            _backoff = backoff ?? throw new ArgumentNullException(nameof(backoff));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        public void Wake()
        {
            if (_disposed)
            {
                return;
            }

            // Not awaited; RunPassAsync catches its own exceptions.
            Task.Run(RunPassAsync);
        }

        public async Task RunPassAsync()
        {
            // Exchange returns the previous value, so a 1 means a pass is already running and this
            // call does nothing.
            if (_disposed || Interlocked.Exchange(ref _running, 1) == 1)
            {
                return;
            }

            try
            {
                // A pass woken before the hold ends only resets the timer for the time that
                // remains.
                var wait = _holdUntil - _utcNow();
                if (wait > TimeSpan.Zero)
                {
                    ScheduleWake(wait);
                    return;
                }

                await SendQueuedAsync().ConfigureAwait(false);
            }
            catch (Exception error)
            {
                AppLog.Warn("Feedback", "could not send the matching feedback", error);
                // No server advice is available here, so the wait comes from the backoff alone.
                HoldAfterFailure(null);
            }
            finally
            {
                // Runs on every exit, including the early return after scheduling.
                Interlocked.Exchange(ref _running, 0);
            }
        }

        private async Task SendQueuedAsync()
        {
            var target = _target();
            if (target == null)
            {
                return;
            }

            // An explicit refusal empties the whole queue; an organization the gate knows nothing
            // about fails the next check, and its entries stay queued.
            if (_gate.IsDisabled(target.OrganizationId))
            {
                _outbox.Purge();
                return;
            }

            if (!_gate.IsEnabled(target.OrganizationId))
            {
                return;
            }

            foreach (var entry in _outbox.Pending())
            {
                // Entries queued for any other organization are deleted without being sent.
                if (entry.OrganizationId != target.OrganizationId)
                {
                    _outbox.Remove(entry);
                    continue;
                }

                var result = await target.Transport.SendAsync(entry.PayloadJson).ConfigureAwait(false);

                // Ends the pass at once; this entry and any later ones stay queued.
                if (result.Outcome == FeedbackSendOutcome.RetryLater)
                {
                    HoldAfterFailure(result.RetryAfter);
                    return;
                }

                // A refused entry is logged and then removed like a sent one, so it is never
                // retried.
                if (result.Outcome == FeedbackSendOutcome.Rejected)
                {
                    AppLog.Warn("Feedback", "matching feedback was refused and dropped: " + result.Detail);
                }

                _outbox.Remove(entry);
                _failures = 0;
            }
        }

        private void HoldAfterFailure(TimeSpan? serverAdvice)
        {
            _failures++;

            var wait = _backoff.Next(_failures);
            // Server advice is used only when it is longer than the backoff delay.
            if (serverAdvice.HasValue && serverAdvice.Value > wait)
            {
                wait = serverAdvice.Value;
            }

            _holdUntil = _utcNow() + wait;
            ScheduleWake(wait);
        }

        private void ScheduleWake(TimeSpan delay)
        {
            lock (_timerGate)
            {
                if (_disposed)
                {
                    return;
                }

                // Replaces any pending timer, so only one wake is ever scheduled.
                _timer?.Dispose();
                // An infinite period makes the timer fire once.
                _timer = new Timer(_ => Wake(), null, delay, Timeout.InfiniteTimeSpan);
            }
        }

        public void Dispose()
        {
            lock (_timerGate)
            {
                // Set under the same lock as ScheduleWake, so no timer is created after disposal.
                _disposed = true;
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
