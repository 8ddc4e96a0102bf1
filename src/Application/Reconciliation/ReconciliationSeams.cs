using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using InvoiceAI.Application.Feedback;

namespace InvoiceAI.Application.Reconciliation
{
    /// <summary>The per-company record of saved documents still to be checked.</summary>
    public interface IReconciliationLedger
    {
        IReadOnlyList<LedgerEntry> Entries();
        void Update(Guid documentId, Func<LedgerEntry, LedgerEntry> change);
        void Remove(Guid documentId);
        void Purge();
    }

    /// <summary>Reads a saved document as the back office holds it now; throws
    /// SnapshotUnavailableException when it can't be found.</summary>
    public interface ISnapshotSource
    {
        DocumentSnapshot Read(Guid documentId);
    }

    /// <summary>Sends reconciliation reports for one organisation.</summary>
    public interface IReconciliationTransport
    {
        string OrganizationId { get; }
        Task<FeedbackSendResult> SendAsync(string payloadJson);
    }
}
