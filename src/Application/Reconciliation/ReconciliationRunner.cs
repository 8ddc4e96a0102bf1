using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Application.Feedback;

namespace InvoiceAI.Application.Reconciliation
{
    /// <summary>
    /// Compares the saved invoices in the ledger with what Syrve holds now and delivers the
    /// resulting reports through <see cref="IReconciliationTransport"/>.
    ///
    /// The work runs off the caller's thread, so it never adds time to a saving: after a wake
    /// and on a timer. The work happens at most once at a time.
    /// </summary>
    public sealed class ReconciliationRunner : IDisposable
    {
        /// <summary>
        /// The shortest hold after any failure. A server that asks for a shorter wait still gets
        /// this one.
        /// </summary>
        public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(1);
        /// <summary>
        /// The default spacing of timer passes, used when the constructor is given no period.
        /// </summary>
        public static readonly TimeSpan Period = TimeSpan.FromHours(1);

        /// <summary>How many documents one pass reads and reports.</summary>
        public const int MaxDocumentsPerPass = 25;

        /// <summary>The ceiling on one delivery.</summary>
        public const int MaxBatchBytes = 300 * 1024;

        /// <summary>
        /// A report refused this many times closes its checkpoint without it.
        /// </summary>
        public const int MaxRejections = 3;

        /// <summary>
        /// Two unreadable rounds in a row end the reading for this pass and hold the runner.
        /// </summary>
        private const int MaxConsecutiveReadFailures = 2;

        private readonly IReconciliationLedger _ledger;
        private readonly ISnapshotSource _snapshots;
        private readonly IFeedbackGate _gate;
        private readonly Func<IReconciliationTransport> _transport;
        private readonly Func<bool> _ready;
        private readonly Func<DateTime> _utcNow;
        private readonly TimeSpan _period;

        private Timer _timer;
        private readonly object _timerGate = new object();
        private readonly object _passGate = new object();
        private bool _running;
        private bool _askedAgain;
        private bool _disposed;
        /// <summary>
        /// MinValue means no hold, because IsHeld needs now &lt; _holdUntil.
        /// </summary>
        private DateTime _holdUntil = DateTime.MinValue;
        /// <summary>
        /// Kept so IsHeld can tell a clock that went back from a hold still in force.
        /// </summary>
        private DateTime _heldAt = DateTime.MinValue;

        public ReconciliationRunner(
            IReconciliationLedger ledger,
            ISnapshotSource snapshots,
            IFeedbackGate gate,
            Func<IReconciliationTransport> transport,
            Func<bool> ready,
            Func<DateTime> utcNow = null,
            TimeSpan? period = null)
        {
            _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
            _snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
            _gate = gate ?? throw new ArgumentNullException(nameof(gate));
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _ready = ready ?? throw new ArgumentNullException(nameof(ready));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _period = period ?? Period;
        }

        /// <summary>Until when passes are held - for the log and for a test.</summary>
        public DateTime HoldUntil => _holdUntil;

        /// <summary>
        /// Asks for a pass off the caller's thread. A request while a pass is still running is
        /// asked again afterwards.
        /// </summary>
        public void Wake()
        {
            if (_disposed)
            {
                return;
            }

            // The task is not awaited. RunPassAsync catches the pass's own failures and schedules
            // what comes next.
            Task.Run(RunPassAsync);
        }

        public async Task<int> RunPassAsync()
        {
            // A refused start has already set _askedAgain, so the request is not lost. It still
            // reports 0 delivered.
            if (_disposed || !TryStart())
            {
                return 0;
            }

            var summary = new PassSummary();
            try
            {
                await PassAsync(summary).ConfigureAwait(false);
                return summary.Delivered;
            }
            catch (Exception ex)
            {
                // Nothing may reach the tray thread, and the next wake or period will try
                // again.
                AppLog.Warn("Reconciliation", "could not compare the saved invoices with Syrve", ex);
                Hold(RetryAfterFailure, "failure", summary);
                return 0;
            }
            finally
            {
                if (summary.IsWorthLogging)
                {
                    AppLog.Info("Reconciliation", summary.ToString());
                }

                // A wake which arrived while this pass was running is asked for again, merged
                // to at most one.
                if (Finish())
                {
                    // A repeated pass replaces the timer when it finishes, so no timer is started
                    // here.
                    Wake();
                }
                else
                {
                    // The timer is one-shot and restarted after every pass, so the period counts
                    // from the end of the last pass.
                    ScheduleNext();
                }
            }
        }

        /// <summary>
        /// Either claims the pass or records one more request. Any number of requests during a pass
        /// merge into one.
        /// </summary>
        private bool TryStart()
        {
            lock (_passGate)
            {
                if (_running)
                {
                    _askedAgain = true;
                    return false;
                }
                _running = true;
                return true;
            }
        }

        /// <summary>
        /// The running flag and the pending request are cleared under the same lock. A wake after
        /// this starts a fresh pass instead of being merged.
        /// </summary>
        private bool Finish()
        {
            lock (_passGate)
            {
                _running = false;
                var asked = _askedAgain;
                _askedAgain = false;
                return asked;
            }
        }

        private async Task PassAsync(PassSummary summary)
        {
            // One instant for the whole pass, so retention and checkpoint decisions agree.
            var now = _utcNow();
            // Retention is applied first, so even a pass that has nowhere to send keeps the
            // ledger small.
            var entries = LedgerRetention.Apply(_ledger, _ledger.Entries(), now);
            // A hold is believed until the time it was taken for.
            if (IsHeld(now) || !_ready())
            {
                return;
            }

            // No transport means nothing is sent and nothing is held. The next wake asks again.
            var transport = _transport();
            if (transport == null)
            {
                return;
            }

            // The account's decision is taken before a single saved document is read out and
            // sent on. Off means what was gathered is dropped; a gate that is neither on nor
            // off is read again on the next wake.
            if (_gate.IsDisabled(transport.OrganizationId))
            {
                // Purge drops every round in the ledger, for every document.
                _ledger.Purge();
                return;
            }
            if (!_gate.IsEnabled(transport.OrganizationId))
            {
                return;
            }

            // Collecting may already have taken a hold for unreadable rounds. What was read is
            // still delivered in this pass.
            var queued = CollectReports(entries, transport.OrganizationId, now, summary);

            // Batches go out in order. A batch the server did not settle leaves every later batch
            // for the next wake.
            foreach (var batch in ReportBatches.Split(queued, MaxBatchBytes))
            {
                if (!await DeliverAsync(transport, batch, summary, now).ConfigureAwait(false))
                {
                    break;
                }
            }

            // Refusals are counted against a round only when the server took some of this
            // delivery: refused the whole of it, the rounds stay in the ledger untouched and
            // the pass is held.
            if (summary.Delivered > 0)
            {
                foreach (var (pending, detail) in summary.Refused)
                {
                    CountRejection(pending, detail, summary, now);
                }
            }
            else if (summary.Refused.Count > 0)
            {
                AppLog.Warn(
                    "Reconciliation",
                    $"the server took none of the {summary.Refused.Count} reports, they stay in the ledger: {summary.Refused.Last().Item2}");
                Hold(RetryAfterFailure, "server-refused-all", summary);
            }
        }

        /// <summary>
        /// True when the whole batch has been settled either way and the next one can go out.
        /// False is a server which did not take the reports: they stay in the ledger for the
        /// next wake.
        /// </summary>
        private async Task<bool> DeliverAsync(IReconciliationTransport transport, List<PendingReport> batch, PassSummary summary, DateTime now)
        {
            // The whole batch is tried first. Only a refusal of a batch of several is re-sent
            // round by round.
            var result = await transport.SendAsync(ReportBatches.Serialize(batch)).ConfigureAwait(false);

            // A refused batch is split round by round before it is blamed, so one refused
            // report does not count against the other rounds of the batch.
            if (result.Outcome == FeedbackSendOutcome.Rejected && batch.Count != 1)
            {
                // Rounds settled before a stop stay settled. The stop leaves the rest of the batch
                // for the next wake.
                foreach (var pending in batch)
                {
                    var alone = new List<PendingReport> { pending };
                    var settled = Settle(alone, await transport.SendAsync(ReportBatches.Serialize(alone)).ConfigureAwait(false), summary, now);
                    if (!settled)
                    {
                        return false;
                    }
                }
                return true;
            }

            return Settle(batch, result, summary, now);
        }

        private bool Settle(List<PendingReport> sent, FeedbackSendResult result, PassSummary summary, DateTime now)
        {
            switch (result.Outcome)
            {
                case FeedbackSendOutcome.Delivered:
                    foreach (var pending in sent)
                    {
                        // Closing the checkpoint also zeroes the read failures and rejections.
                        MarkDone(pending.Entry, pending.CheckpointDone, now);
                    }
                    summary.Delivered += sent.Count;
                    return true;

                case FeedbackSendOutcome.Rejected:
                    // Remembered for the end of the pass, where it is counted against the round.
                    foreach (var pending in sent)
                    {
                        summary.Refused.Add((pending, result.Detail));
                    }
                    return true;

                default:
                    AppLog.Warn(
                        "Reconciliation",
                        $"the server did not take the reports, they stay in the ledger: {result.Outcome} {result.Detail}");
                    // At least an hour, longer when the server asked for it.
                    Hold(result.RetryAfter > RetryAfterFailure ? result.RetryAfter.Value : RetryAfterFailure, "server-asked-to-wait", summary);
                    return false;
            }
        }

        private void CountRejection(PendingReport pending, string detail, PassSummary summary, DateTime now)
        {
            var dropped = false;
            Change(pending.Entry.DocumentId, now, current =>
            {
                // This counter lives in the ledger, so it persists across passes. With a limit of
                // 3, the third refusal closes the checkpoint.
                current.Rejections += 1;
                if (current.Rejections < MaxRejections)
                {
                    return;
                }

                // The checkpoint is closed without its report; the next one still goes out.
                dropped = true;
                Close(current, pending.CheckpointDone);
            });
            if (!dropped)
            {
                return;
            }

            summary.Dropped += 1;
            AppLog.Warn(
                "Reconciliation",
                $"the server refused the report of document {pending.Entry.DocumentId} for checkpoint {pending.Report.Checkpoint} {MaxRejections} times, the checkpoint is closed without it: {detail}");
        }

        /// <summary>
        /// Example: a hold taken at 10:00 until 11:00 holds at 10:30. It does not hold at 09:50,
        /// when the clock has gone back.
        /// </summary>
        private bool IsHeld(DateTime now) =>
            // The clock reporting itself behind the time the hold was taken at is read as
            // passed - a machine whose clock went back must not wait that long.
            now < _holdUntil && now >= _heldAt;

        private void Hold(TimeSpan wait, string reason, PassSummary summary)
        {
            var now = _utcNow();
            var until = now + wait;
            // An active hold is never shortened. A one-hour hold asked for inside a longer one is
            // ignored and not logged.
            if (IsHeld(now) && until <= _holdUntil)
            {
                return;
            }

            _heldAt = now;
            _holdUntil = until;
            summary.Pause(reason, until);
        }

        private List<PendingReport> CollectReports(IEnumerable<LedgerEntry> entries, string organization, DateTime now, PassSummary summary)
        {
            var queued = new List<PendingReport>();
            var unreadableInARow = 0;

            // The least failed rounds first: one which cannot be read again must not starve the
            // rounds which can still be delivered.
            foreach (var entry in entries.OrderBy(item => item.ReadFailures).ThenBy(item => item.SavedAtUtc))
            {
                // A round saved under another organization is removed without a report.
                if (entry.OrganizationId != organization)
                {
                    _ledger.Remove(entry.DocumentId);
                    continue;
                }

                // Null means no checkpoint is due yet. Such a round is neither counted nor read.
                var checkpoint = CheckpointPlan.Due(entry, now);
                if (checkpoint == null)
                {
                    continue;
                }
                // A pass reads at most this many rounds - the next one picks the rest up.
                summary.Due += 1;
                // Due still counts the rounds skipped here, so the summary shows the backlog.
                if (queued.Count >= MaxDocumentsPerPass)
                {
                    continue;
                }
                // A burst of rounds which will not read must not be read through: after a few
                // in a row the rest of the pass is skipped and the runner is held.
                if (unreadableInARow >= MaxConsecutiveReadFailures)
                {
                    continue;
                }

                DocumentSnapshot snapshot;
                try
                {
                    snapshot = _snapshots.Read(entry.DocumentId);
                }
                catch (Exception ex)
                {
                    AppLog.Warn("Reconciliation", "could not read the saved document from Syrve", ex);
                    // The round stays in the ledger and is read again on a later pass.
                    Change(entry.DocumentId, now, current => current.ReadFailures += 1);
                    summary.Unreadable += 1;
                    if (++unreadableInARow >= MaxConsecutiveReadFailures)
                    {
                        Hold(RetryAfterFailure, "unreadable-documents", summary);
                    }
                    continue;
                }
                // Only unreadable rounds in a row count toward the limit.
                unreadableInARow = 0;
                summary.Read += 1;

                var comparison = LedgerComparer.Compare(entry, snapshot);
                summary.Matched += comparison.LinesChecked;
                summary.Unmatched += comparison.UnmatchedLines.Count;

                // A round none of whose lines are found any more sends nothing: its checkpoint
                // is closed without a report.
                if (comparison.State == ReconciliationState.Checked && comparison.LinesChecked == 0)
                {
                    AppLog.Warn("Reconciliation", $"none of the {entry.Lines.Count} saved lines of document {entry.DocumentId} was found again, nothing is reported");
                    // The checkpoint is closed with no report and no rejection counted.
                    MarkDone(entry, checkpoint.Value, now);
                    continue;
                }

                AppLog.Info(
                    "Reconciliation",
                    $"document {entry.DocumentId}: {comparison.LinesChecked} of {entry.Lines.Count} lines matched");

                // A deleted round has nothing left to check: its last checkpoint is closed.
                var done = comparison.State == ReconciliationState.Deleted
                    ? 2
                    : checkpoint.Value;

                queued.Add(new PendingReport(
                    entry,
                    done,
                    ReconciliationReportBuilder.Build(entry, checkpoint.Value, comparison, now)));
            }

            return queued;
        }

        private void MarkDone(LedgerEntry entry, int checkpointDone, DateTime now)
        {
            // Closing the checkpoint also clears the read failures and rejections.
            Change(entry.DocumentId, now, current => Close(current, checkpointDone));
        }

        /// <summary>
        /// Used both for a delivered report and for a dropped one.
        /// </summary>
        private static void Close(LedgerEntry entry, int checkpointDone)
        {
            entry.CheckpointsDone = checkpointDone;
            entry.ReadFailures = 0;
            entry.Rejections = 0;
        }

        /// <summary>
        /// Changes the ledger entry, then removes it once its plan is finished. An entry already
        /// gone stays gone, and the change is skipped.
        /// </summary>
        private void Change(Guid documentId, DateTime now, Action<LedgerEntry> change)
        {
            var finished = false;
            _ledger.Update(documentId, current =>
            {
                if (current == null)
                {
                    return null;
                }
                change(current);
                finished = CheckpointPlan.IsFinished(current, now);
                return current;
            });
            if (finished)
            {
                _ledger.Remove(documentId);
            }
        }

        private void ScheduleNext()
        {
            // Shares the lock with Dispose, so no timer is created after disposal.
            lock (_timerGate)
            {
                if (_disposed)
                {
                    return;
                }
                _timer?.Dispose();
                _timer = new Timer(_ => Wake(), null, _period, Timeout.InfiniteTimeSpan);
            }
        }

        public void Dispose()
        {
            // A pass already running is not stopped. After this, Wake returns at once and
            // ScheduleNext does nothing.
            lock (_timerGate)
            {
                _disposed = true;
                _timer?.Dispose();
                _timer = null;
            }
        }
    }

    /// <summary>One round's delivery kept next to its identity, so the outcome can be applied to the right round.</summary>
    internal sealed class PendingReport
    {
        public PendingReport(LedgerEntry entry, int checkpointDone, ReconciliationReportPayload report)
        {
            Entry = entry;
            CheckpointDone = checkpointDone;
            Report = report;
        }

        public LedgerEntry Entry { get; }
        public int CheckpointDone { get; }
        public ReconciliationReportPayload Report { get; }
    }

    /// <summary>Serialization and batching of one endpoint delivery.</summary>
    internal static class ReportBatches
    {
        public static string Serialize(IEnumerable<PendingReport> batch) =>
            Newtonsoft.Json.JsonConvert.SerializeObject(new MatchReconciliationPayload
            {
                Reports = batch.Select(pending => pending.Report).ToList(),
            });

        /// <summary>
        /// Greedy, in the given order, re-serializing the open batch at each step. Example: if A+B
        /// fits and A+B+C does not, the result is [A,B],[C]. A single report over maxBytes still
        /// goes out alone. No reports give no batches.
        /// </summary>
        public static List<List<PendingReport>> Split(IEnumerable<PendingReport> reports, int maxBytes)
        {
            var batches = new List<List<PendingReport>>();
            var current = new List<PendingReport>();
            foreach (var report in reports)
            {
                current.Add(report);
                // A round which is only large on its own still goes out alone - it never
                // displaces one already in the batch into a batch of its own.
                if (current.Count > 1 && System.Text.Encoding.UTF8.GetByteCount(Serialize(current)) > maxBytes)
                {
                    current.RemoveAt(current.Count - 1);
                    batches.Add(current);
                    current = new List<PendingReport> { report };
                }
            }
            if (current.Count > 0)
            {
                batches.Add(current);
            }
            return batches;
        }
    }
}
