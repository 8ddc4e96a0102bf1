/*
 * Adapts the backend client to the alias-dictionary transport: each fetch hands the optional since
 * value straight to the client's alias-dictionary request and returns that task unchanged.
 */
using System.Threading.Tasks;
using InvoiceAI.Application.AliasDictionary;
using InvoiceAI.Infrastructure.Backend;

namespace InvoiceAI.Infrastructure.AliasDictionary
{
    internal sealed class BackendAliasDictionaryTransport : IAliasDictionaryTransport
    {
        private readonly BackendClient _client;

        public BackendAliasDictionaryTransport(BackendClient client)
        {
            _client = client;
        }

        public Task<AliasDictionaryPage> FetchAsync(int? since)
        {
            return _client.GetAliasDictionaryAsync(since);
        }
    }
}
