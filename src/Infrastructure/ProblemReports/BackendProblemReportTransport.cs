using System;
using System.Threading.Tasks;
using InvoiceAI.Application.ProblemReports;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Settings;

namespace InvoiceAI.Infrastructure.ProblemReports
{
    /// <summary>
    /// Passes the payload straight through; the backend connection comes from the client it is
    /// given.
    /// </summary>
    internal sealed class BackendProblemReportTransport : IProblemReportTransport
    {
        private readonly BackendClient _client;

        public BackendProblemReportTransport(BackendClient client)
        {
            _client = client;
        }

        public Task<ProblemReportSendResult> SendAsync(ProblemReportPayload payload)
        {
            return _client.PostProblemReportAsync(payload);
        }
    }

    internal static class BackendProblemReportTarget
    {
        // The company to send to is read at the moment the send runs: one
        // assembly serves several companies, and a report must go to the
        // organization the administrator is connected to *now*, not to whichever
        // one was static for the whole process.
        public static Func<IProblemReportTransport> For(Func<string> companyId)
        {
            // Every invocation builds a new client from settings loaded at that moment. A null
            // result means there is no usable connection, and nothing is sent.
            return () =>
            {
                var settings = ConnectedBackend.SettingsFor(companyId());
                return settings == null ? null : new BackendProblemReportTransport(
                    new BackendClient(settings.BackendBaseUrl, settings.OrganizationApiKey));
            };
        }
    }
}
