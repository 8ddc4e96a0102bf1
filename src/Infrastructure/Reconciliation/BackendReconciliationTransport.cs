using System;
using System.Threading.Tasks;
using InvoiceAI.Application.Feedback;
using InvoiceAI.Application.Reconciliation;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Settings;

namespace InvoiceAI.Infrastructure.Reconciliation
{
    internal sealed class BackendReconciliationTransport : IReconciliationTransport
    {
        private readonly BackendClient _client;

        /// <summary>
        /// The organization id is carried separately from the client so the drain can read it from
        /// the transport.
        /// </summary>
        public BackendReconciliationTransport(string organizationId, BackendClient client)
        {
            OrganizationId = organizationId;
            _client = client;
        }

        public string OrganizationId { get; }

        public Task<FeedbackSendResult> SendAsync(string payloadJson)
        {
            return _client.PostMatchReconciliationAsync(payloadJson);
        }
    }

    internal static class BackendReconciliationTarget
    {
        // The company to send to is read at the moment the drain runs, for the
        // same reason as every other target: one assembly serves several
        // companies, and a session of one company must never deliver entries for
        // another.
        public static Func<IReconciliationTransport> For(Func<string> companyId)
        {
            // Every invocation builds a new client from settings loaded at that moment. A null
            // result means no usable connection.
            return () =>
            {
                var settings = ConnectedBackend.SettingsFor(companyId());
                return settings == null ? null : new BackendReconciliationTransport(
                    settings.OrganizationId,
                    new BackendClient(settings.BackendBaseUrl, settings.OrganizationApiKey));
            };
        }
    }
}
