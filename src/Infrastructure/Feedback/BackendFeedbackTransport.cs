/*
 * Connects feedback delivery to the backend. A transport forwards an already serialized JSON
 * payload to the match-feedback call, and a factory turns the current company's connection
 * settings into a feedback target each time it is invoked.
 */
using System;
using System.Threading.Tasks;
using InvoiceAI.Application.Feedback;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Settings;

namespace InvoiceAI.Infrastructure.Feedback
{
    internal sealed class BackendFeedbackTransport : IFeedbackTransport
    {
        private readonly BackendClient _client;

        public BackendFeedbackTransport(BackendClient client)
        {
            _client = client;
        }

        public Task<FeedbackSendResult> SendAsync(string payloadJson)
        {
            return _client.PostMatchFeedbackAsync(payloadJson);
        }
    }

    internal static class BackendFeedbackTarget
    {
        // The company is read each time the uploader drains, so feedback queued for
        // one company is never delivered under another's connection.
        public static Func<FeedbackTarget> For(Func<string> companyId)
        {
            return () =>
            {
                var settings = ConnectedBackend.SettingsFor(companyId());
                // With no connection settings for that company the factory yields null and builds
                // nothing; otherwise it builds a fresh client with that company's URL and key on
                // every call.
                return settings == null ? null : new FeedbackTarget(
                    settings.OrganizationId,
                    new BackendFeedbackTransport(new BackendClient(settings.BackendBaseUrl, settings.OrganizationApiKey)));
            };
        }
    }
}
