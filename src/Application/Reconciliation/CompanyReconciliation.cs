using System;
using Feedback = InvoiceAI.Application.Feedback;

namespace InvoiceAI.Application.Reconciliation
{
    /// <summary>
    /// The reconciliation a company brings with it, for as long as it serves: its
    /// ledger, its snapshot source, the runner checking it, and the recorder the
    /// matching events of that company file into. Disposing it stops the runner.
    /// </summary>
    public sealed class CompanyReconciliation : IDisposable
    {
        readonly Func<string, string, IReconciliationLedger> _openLedger;
        readonly ISnapshotSource _snapshots;
        readonly Feedback.IFeedbackGate _gate;
        readonly Func<string, Func<IReconciliationTransport>> _transportFor;
        readonly Func<bool> _licenseActive;
        readonly Func<string> _openCompany;
        ReconciliationRunner _runner;

        public CompanyReconciliation(
            Func<string, string, IReconciliationLedger> openLedger,
            ISnapshotSource snapshots,
            Feedback.IFeedbackGate gate,
            Func<string, Func<IReconciliationTransport>> transportFor,
            Func<bool> licenseActive,
            Func<string> openCompany)
        {
            _openLedger = openLedger ?? throw new ArgumentNullException(nameof(openLedger));
            _snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
            _gate = gate ?? throw new ArgumentNullException(nameof(gate));
            _transportFor = transportFor ?? throw new ArgumentNullException(nameof(transportFor));
            _licenseActive = licenseActive ?? throw new ArgumentNullException(nameof(licenseActive));
            _openCompany = openCompany ?? throw new ArgumentNullException(nameof(openCompany));
        }

        /// <summary>Recorded to for the company this object serves; null before
        /// <see cref="Open"/>.</summary>
        public LedgerRecorder Recorder { get; private set; }

        public void Open(string companyId, string primaryCompanyId)
        {
            // The previous runner is stopped before the next is made, so this object never runs
            // two at once. Recorder is replaced along with it.
            _runner?.Dispose();
            var ledger = _openLedger(companyId, primaryCompanyId);
            Recorder = new LedgerRecorder(_gate, ledger);
            // Whether a checkpoint may be asked is decided at the moment it would
            // be: an inactive licence or another open company holds it.
            _runner = new ReconciliationRunner(
                ledger,
                _snapshots,
                _gate,
                _transportFor(companyId),
                () => _licenseActive() && _openCompany() == companyId);
            // Woken at once, so checkpoints already due do not wait for a later wake.
            _runner.Wake();
        }

        /// <summary>
        /// Does nothing before Open.
        /// </summary>
        public void Wake() => _runner?.Wake();

        public void Dispose()
        {
            // Recorder is left as it is; only the runner stops.
            _runner?.Dispose();
        }
    }
}
