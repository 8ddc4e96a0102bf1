namespace InvoiceAI.Application.ProblemReports
{
    /// <summary>Why a report can't be sent as written.</summary>
    public enum ProblemReportProblem
    {
        None = 0,
        CommentMissing,
        CommentTooLong
    }
}
