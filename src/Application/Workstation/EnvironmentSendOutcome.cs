namespace InvoiceAI.Application.Workstation
{
    /// <summary>How sending the environment report ended.</summary>
    public enum EnvironmentSendOutcome
    {
        Accepted,
        NotSupported,
        RetryLater
    }
}
