namespace InvoiceAI.Application.OrgMemory
{
    /// <summary>Asks the organisation memory sync to run a pass soon.</summary>
    public interface IOrgMemoryWake
    {
        void Wake();
    }
}
