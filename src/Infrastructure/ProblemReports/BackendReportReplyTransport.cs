using System;
using System.Threading.Tasks;
using InvoiceAI.Application.ProblemReports;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Settings;

namespace InvoiceAI.Infrastructure.ProblemReports
{
    /// <summary>
    /// Both calls go through the same client, so a reply is read and marked seen under one
    /// organization key.
    /// </summary>
    internal sealed class BackendReportReplyTransport : IReportReplyTransport
    {
        private readonly BackendClient _client;

        public BackendReportReplyTransport(BackendClient client)
        {
            _client = client;
        }

        public Task<ReportReply> GetAsync(string reportId)
        {
            return _client.GetReportReplyAsync(reportId);
        }

        public Task<bool> MarkSeenAsync(string reportId, DateTimeOffset repliedAt)
        {
            return _client.PostReportReplySeenAsync(reportId, repliedAt);
        }
    }

    internal static class BackendReportReplyTarget
    {
        // The company to ask is read at the moment a check runs: one assembly
        // serves several companies, and a check must look at the organization the
        // administrator is connected to *now*, not at whichever one was static for
        // the whole process.
        public static Func<IReportReplyTransport> For(Func<string> companyId)
        {
            // Every invocation builds a new client from settings loaded at that moment. A null
            // result means no usable connection, and the check does not run.
            return () =>
            {
                var settings = ConnectedBackend.SettingsFor(companyId());
                return settings == null ? null : new BackendReportReplyTransport(
                    new BackendClient(settings.BackendBaseUrl, settings.OrganizationApiKey));
            };
        }
    }
}
