using System.Collections.Generic;

namespace InvoiceAI.Application.Matching
{
    /// <summary>
    /// Decides whether a line's ranked leader may be taken without review. When the matcher has
    /// none, its own threshold-and-tie test decides.
    /// </summary>
    public interface IReadyRule
    {
        bool IsReady(string printedName, IReadOnlyList<ReadyCandidate> candidates);
    }
}
