namespace InvoiceAI.Application.Reconciliation
{
    /// <summary>What a check found the saved document to be.</summary>
    public enum ReconciliationState
    {
        Unknown = 0,
        Checked,
        Deleted
    }
}
