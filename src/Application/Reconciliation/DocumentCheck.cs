using System.Collections.Generic;

namespace InvoiceAI.Application.Reconciliation
{
    /// <summary>A line, by number, with the product that sits on it now.</summary>
    public sealed class LineChange
    {
        public LineChange(int no, System.Guid productId)
        {
            No = no;
            ProductId = productId;
        }

        public int No { get; }
        public System.Guid ProductId { get; }
    }

    /// <summary>
    /// What one check of a document found: its state, how many lines were
    /// checked, the lines that changed and the lines that matched nothing.
    /// </summary>
    public sealed class DocumentCheck
    {
        /// <summary>
        /// The lists are stored as given, with no copy and no null check.
        /// </summary>
        public DocumentCheck(ReconciliationState state, int linesChecked, IReadOnlyList<LineChange> changes, IReadOnlyList<int> unmatchedLines)
        {
            State = state;
            LinesChecked = linesChecked;
            Changes = changes;
            UnmatchedLines = unmatchedLines;
        }

        public ReconciliationState State { get; }
        public int LinesChecked { get; }
        public IReadOnlyList<LineChange> Changes { get; }
        public IReadOnlyList<int> UnmatchedLines { get; }

        /// <summary>
        /// A deletion checks zero lines and carries empty lists, not null, so callers can enumerate
        /// them as they are.
        /// </summary>
        public static readonly DocumentCheck Deleted = new DocumentCheck(ReconciliationState.Deleted, 0, new LineChange[0], new int[0]);
    }
}
