/*
 * Maps send outcomes and draft problems to localized texts. Each named send outcome has its own
 * string. Refused embeds the result Detail, or "-" when Detail is blank. Any other outcome falls
 * back to the unreachable text. Of the draft problems, only a missing comment and a too-long
 * comment have text. Any other value gives an empty string, which the dialog shows as an empty
 * hint.
 */
using InvoiceAI.Application.ProblemReports;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.ProblemReports
{
    /// <summary>Тексты кода результата отправки и проблем черновика (общие для точки входа и диалога).</summary>
    internal static class ProblemReportMessages
    {
        public static string For(ProblemReportSendResult result)
        {
            switch (result.Outcome)
            {
                case ProblemReportSendOutcome.Sent:
                    return Strings.Get("Report_Sent");
                case ProblemReportSendOutcome.RateLimited:
                    return Strings.Get("Report_ErrRateLimited");
                case ProblemReportSendOutcome.TooLarge:
                    return Strings.Get("Report_ErrTooLarge");
                case ProblemReportSendOutcome.NotConnected:
                    return Strings.Get("Report_ErrNotConnected");
                case ProblemReportSendOutcome.Refused:
                    return Strings.Format("Report_ErrRefused",
                        string.IsNullOrWhiteSpace(result.Detail) ? "-" : result.Detail);
                default:
                    return Strings.Get("Report_ErrUnreachable");
            }
        }

        public static string For(ProblemReportProblem problem)
        {
            switch (problem)
            {
                case ProblemReportProblem.CommentMissing:
                    return Strings.Get("Report_NoDescription");
                case ProblemReportProblem.CommentTooLong:
                    // This 2000 is a separate literal from the panel's MaxCommentLength, which has
                    // the same value. The two are not linked in code.
                    return Strings.Format("Report_TooLong", 2000);
                default:
                    return "";
            }
        }
    }
}
