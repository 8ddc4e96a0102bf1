using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Application.OrgMemory;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Feedback;

namespace InvoiceAI.Infrastructure.OrgMemory
{
    /// <summary>
    /// Moves the organization memory between this workstation and the InvoiceAI server.
    /// `seed` uploads this workstation's accumulated memory once; `update` then exchanges the additions in both directions.
    /// The server transfers at most 2,000 entries at a time, so the machine loops until both sides are caught up and
    /// never trusts the batch size to be honoured.
    /// </summary>
    public sealed class OrgMemorySync : IOrgMemoryWake, IDisposable
    {
        /// <summary>
        /// One size for seed chunks, pending pushes and pulled pages. Loops check the returned data
        /// rather than assuming the server honoured it.
        /// </summary>
        public const int BatchSize = 2000;

        public const string SeedMode = "seed"; // upload this workstation's memory once

        /// <summary>
        /// Sends only entries still pending locally and pulls from the stored cursor. It runs only
        /// after the store is seeded.
        /// </summary>
        public const string UpdateMode = "update";

        // Defends against a runaway loop (a cursor that never advances).
        private const int MaxRounds = 1000;

        private readonly IOrgMemoryStore _store;
        private readonly Func<OrgMemoryTarget> _target;
        private readonly BackoffPolicy _backoff;
        private readonly Func<DateTime> _utcNow;
        private readonly Action _serverStateKnown;
        private readonly TimeSpan _pollInterval;

        private Timer _timer;
        /// <summary>
        /// 1 while a pass runs. It is only swapped through Interlocked so two wakes can never run
        /// passes side by side.
        /// </summary>
        private int _running;
        /// <summary>
        /// Set by a wake that arrives during a pass; the running pass then loops once more instead
        /// of dropping the request.
        /// </summary>
        private int _rerun;
        private int _failures;
        private bool _disposed;

        private readonly object _timerGate = new object();
        /// <summary>
        /// MinValue means no hold. A failure pushes it forward, and passes started before it only
        /// re-arm the timer.
        /// </summary>
        private DateTime _holdUntil = DateTime.MinValue;

        /// <summary>
        /// <paramref name="serverStateKnown"/> is called once, the first time the server answers for this memory
        /// (<see cref="IOrgMemoryStore.ServerStateKnown"/> turning true).
        /// </summary>
        public OrgMemorySync(IOrgMemoryStore store, Func<OrgMemoryTarget> target, BackoffPolicy backoff,
            TimeSpan? pollInterval = null, Func<DateTime> utcNow = null, Action serverStateKnown = null)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _target = target ?? throw new ArgumentNullException(nameof(target));
            _backoff = backoff ?? throw new ArgumentNullException(nameof(backoff));
            // Idle poll after a pass that is not under a failure hold.
            _pollInterval = pollInterval ?? TimeSpan.FromMinutes(5);
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _serverStateKnown = serverStateKnown;
        }

        public void Wake()
        {
            if (_disposed)
            {
                return;
            }
            // Fire and forget: the caller never waits, and a pass already running absorbs the wake
            // through _rerun.
            _ = Task.Run(RunPassAsync);
        }

        public async Task RunPassAsync()
        {
            if (_disposed)
            {
                return;
            }
            if (Interlocked.Exchange(ref _running, 1) == 1)
            {
                Volatile.Write(ref _rerun, 1);
                return;
            }
            try
            {
                // A timer or Wake() during a backoff must not hit the server early. It re-arms for
                // the rest of the hold and leaves.
                var holdRemaining = _holdUntil - _utcNow();
                if (holdRemaining > TimeSpan.Zero)
                {
                    ScheduleWake(holdRemaining);
                    return;
                }
                do
                {
                    // Cleared before the pass, so any wake during the pass sets it again and earns
                    // another round.
                    Volatile.Write(ref _rerun, 0);
                    await PassAsync().ConfigureAwait(false);
                } while (Interlocked.Exchange(ref _rerun, 0) == 1 && _holdUntil <= _utcNow() && !_disposed);
                // When a failure set a hold, HoldAfterFailure already armed the timer for it.
                // Scheduling the poll here would replace that timer and cut the backoff short.
                if (_holdUntil <= _utcNow())
                {
                    ScheduleWake(_pollInterval);
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("OrgMemory", "could not sync the organization memory", ex);
                // No server advice is available for a thrown exception, so only the backoff policy
                // sets the delay.
                HoldAfterFailure(null);
            }
            finally
            {
                // Runs even after a failure, so seeded and pushed marks and the cursor reached so
                // far survive a restart.
                Persist();
                // Released only after Persist, which never throws. A throw there would leave
                // _running at 1 and block every later pass.
                Interlocked.Exchange(ref _running, 0);
            }
        }

        private async Task PassAsync()
        {
            var target = _target();
            if (target == null)
            {
                return;
            }

            // Seeding must finish before any update traffic. An unseeded store that fails to seed
            // skips push and pull this pass.
            if (!_store.IsSeeded && !await SeedAsync(target).ConfigureAwait(false))
            {
                return;
            }
            if (!await PushPendingAsync(target).ConfigureAwait(false))
            {
                return;
            }
            if (!await PullAllAsync(target).ConfigureAwait(false))
            {
                return;
            }
            LearnServerState();
            // Failure count and hold reset only after seed, push and pull all succeeded.
            _failures = 0;
            _holdUntil = DateTime.MinValue;
        }

        /// <summary>
        /// Uploads this workstation's whole accumulated memory once, in `seed` mode. Marks the store seeded only after
        /// every entry has been accepted.
        /// </summary>
        private async Task<bool> SeedAsync(OrgMemoryTarget target)
        {
            var everything = _store.AllEntries();
            var offset = 0;
            while (offset < everything.Count)
            {
                // Example: 4,500 entries go as 2,000, 2,000 and 500. A failure mid-way leaves the
                // store unseeded, so the next pass re-sends from the first chunk.
                var chunk = everything.Skip(offset).Take(BatchSize).ToList();
                var outcome = await target.Transport.PushAsync(target.CompanyScope, SeedMode, chunk).ConfigureAwait(false);
                if (!outcome.Succeeded)
                {
                    return Failed(outcome);
                }
                offset += BatchSize;
            }
            // An empty store sends nothing and is marked seeded at once.
            _store.MarkSeeded();
            return true;
        }

        /// <summary>
        /// Uploads this workstation's local additions in `update` mode until none remain. Marks them pushed only once the
        /// server has accepted them, so a network drop mid-way re-sends rather than loses.
        /// </summary>
        private async Task<bool> PushPendingAsync(OrgMemoryTarget target)
        {
            // At most 1,000 rounds of 2,000 entries per pass. Anything left waits for the next
            // pass while the pull still runs.
            for (var round = 0; round < MaxRounds; round++)
            {
                var pending = _store.PendingEntries(BatchSize);
                if (pending.Count == 0)
                {
                    return true;
                }
                var outcome = await target.Transport.PushAsync(target.CompanyScope, UpdateMode, pending).ConfigureAwait(false);
                if (!outcome.Succeeded)
                {
                    return Failed(outcome);
                }
                _store.MarkPushed(pending);
            }
            return true;
        }

        /// <summary>
        /// Pulls entries from the server's cursor, applying each page, until the server reports nothing more.
        /// </summary>
        private async Task<bool> PullAllAsync(OrgMemoryTarget target)
        {
            var after = _store.Cursor;
            for (var round = 0; round < MaxRounds; round++)
            {
                var page = await target.Transport.PullAsync(target.CompanyScope, after, BatchSize).ConfigureAwait(false);
                if (!page.Transfer.Succeeded)
                {
                    return Failed(page.Transfer);
                }
                // The page and its cursor are applied together before the stop test, so the last
                // page's entries are kept too.
                _store.Apply(page.Entries, page.Next);
                // A cursor that does not move forward ends the pull even if the server claims
                // more, so a stuck cursor cannot loop.
                if (!page.More || page.Next <= after)
                {
                    return true;
                }
                after = page.Next;
            }
            return true;
        }

        /// <summary>
        /// Always returns false, so callers can abort the pass with "return Failed(...)".
        /// </summary>
        private bool Failed(MemoryTransfer transfer)
        {
            AppLog.Warn("OrgMemory", "organization memory sync will retry: " + transfer.Detail);
            if (transfer.NotOffered)
            {
                // The server offers no memory endpoint: it has still answered.
                LearnServerState();
            }
            // Server advice can only lengthen the backoff, never shorten it.
            HoldAfterFailure(transfer.RetryAfter);
            return false;
        }

        /// <summary>
        /// Records, once, that the server has answered for this memory and tells the owner.
        /// </summary>
        private void LearnServerState()
        {
            if (_store.ServerStateKnown)
            {
                return;
            }
            _store.MarkServerStateKnown();
            _serverStateKnown?.Invoke();
        }

        private void HoldAfterFailure(TimeSpan? serverAdvice)
        {
            _failures++;
            var delay = _backoff.Next(_failures);
            // Example: backoff gives 30 s and the server advises 2 min, so the hold is 2 min.
            if (serverAdvice.HasValue && serverAdvice.Value > delay)
            {
                delay = serverAdvice.Value;
            }
            _holdUntil = _utcNow() + delay;
            ScheduleWake(delay);
        }

        private void Persist()
        {
            try
            {
                _store.Persist();
            }
            catch (Exception ex)
            {
                AppLog.Warn("OrgMemory", "could not save the organization memory", ex);
            }
        }

        /// <summary>
        /// One-shot timer. Disposing the previous one keeps at most one pending wake, and the
        /// latest delay wins.
        /// </summary>
        private void ScheduleWake(TimeSpan delay)
        {
            lock (_timerGate)
            {
                // Checked under the same lock Dispose takes, so no timer is created after
                // disposal.
                if (_disposed)
                {
                    return;
                }
                _timer?.Dispose();
                _timer = new Timer(_ => Wake(), null, delay, Timeout.InfiniteTimeSpan);
            }
        }

        public void Dispose()
        {
            lock (_timerGate)
            {
                _disposed = true;
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
