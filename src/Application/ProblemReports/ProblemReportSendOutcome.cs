namespace InvoiceAI.Application.ProblemReports
{
    /// <summary>How sending a problem report ended.</summary>
    public enum ProblemReportSendOutcome
    {
        Sent,
        Refused,
        RateLimited,
        TooLarge,
        Unreachable,
        NotConnected
    }
}
