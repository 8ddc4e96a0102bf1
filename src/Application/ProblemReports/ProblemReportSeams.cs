using System;
using System.Threading.Tasks;

namespace InvoiceAI.Application.ProblemReports
{
    /// <summary>Reads the recent plug-in log.</summary>
    public interface ILogSource
    {
        LogSnapshot Read();
    }

    /// <summary>The workstation facts a report carries.</summary>
    public interface IEnvironmentInfo
    {
        string OsVersion { get; }
        string Culture { get; }
    }

    /// <summary>Captures the plug-in's window.</summary>
    public interface IScreenshotSource
    {
        ScreenshotImage Capture();
    }

    /// <summary>Delivers a report to the server.</summary>
    public interface IProblemReportTransport
    {
        Task<ProblemReportSendResult> SendAsync(ProblemReportPayload payload);
    }

    /// <summary>Reads the reply to a sent report and acknowledges that it was shown.</summary>
    public interface IReportReplyTransport
    {
        Task<ReportReply> GetAsync(string reportId);
        Task<bool> MarkSeenAsync(string reportId, DateTimeOffset repliedAt);
    }

    /// <summary>Shows a reply to the operator; true once it was shown.</summary>
    public interface IReportReplyPresenter
    {
        Task<bool> PresentAsync(ReportReply reply);
    }
}
