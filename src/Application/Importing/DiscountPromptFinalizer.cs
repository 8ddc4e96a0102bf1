namespace InvoiceAI.Application.Importing
{
    /// <summary>
    /// What allocating the document discount did to the catalogue's excise lines.
    /// </summary>
    public enum ExciseAllocationOutcome
    {
        /// <summary>Applied to the matching row.</summary>
        Applied,
        /// <summary>Not matched to one row without guessing.</summary>
        Ambiguous,
        /// <summary>Nothing matches it — left as it was.</summary>
        NotFound,
    }

    /// <summary>
    /// What the discount prompt needs from the screen it runs on.
    /// </summary>
    public interface IDiscountPromptView
    {
        void SetStatus(string text);
        bool Confirm(string message, string title);
        void ShowWarning(string message, string title);
        void ShowInfo(string message, string title);
        /// <summary>Reflects the allocated values in the table without rebuilding it.</summary>
        void RefreshItems();
        /// <summary>Marks the invoice as changed — allocation is an edit like any other.</summary>
        void MarkChanged();
        /// <summary>Undo snapshot of the rows, taken before they change.</summary>
        void PushUndoSnapshot();
    }
}
