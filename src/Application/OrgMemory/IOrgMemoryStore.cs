using System.Collections.Generic;

namespace InvoiceAI.Application.OrgMemory
{
    /// <summary>
    /// The local side of the organisation memory sync: what is learned here, what is still to
    /// push, and how far the pulled server log has been applied.
    /// </summary>
    public interface IOrgMemoryStore
    {
        bool IsSeeded { get; }
        bool ServerStateKnown { get; }
        long Cursor { get; }
        IReadOnlyList<MemoryEntry> AllEntries();
        IReadOnlyList<MemoryEntry> PendingEntries(int max);
        void MarkSeeded();
        void MarkServerStateKnown();
        void MarkPushed(IReadOnlyList<MemoryEntry> entries);
        void Apply(IReadOnlyList<MemoryEntry> entries, long cursor);
        void Persist();
    }
}
