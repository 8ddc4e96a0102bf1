/*
 * Adapts the backend client to the environment transport interface: each send passes the
 * serialized payload JSON straight to the client's environment PUT call and returns its outcome.
 */
using System.Threading.Tasks;
using InvoiceAI.Application.Workstation;
using InvoiceAI.Infrastructure.Backend;

namespace InvoiceAI.Infrastructure.Workstation
{
    internal sealed class BackendEnvironmentTransport : IEnvironmentTransport
    {
        private readonly BackendClient _client;

        public BackendEnvironmentTransport(BackendClient client)
        {
            _client = client;
        }

        public Task<EnvironmentSendOutcome> SendAsync(string payloadJson)
            => _client.PutEnvironmentAsync(payloadJson);
    }
}
