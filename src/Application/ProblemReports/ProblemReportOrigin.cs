namespace InvoiceAI.Application.ProblemReports
{
    /// <summary>What opened the report: the operator's button (the default) or an error offer.</summary>
    public enum ProblemReportOrigin
    {
        Button = 0,
        Error
    }
}
