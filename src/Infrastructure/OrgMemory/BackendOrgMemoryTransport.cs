using System;

using System.Collections.Generic;
using System.Threading.Tasks;
using InvoiceAI.Application.OrgMemory;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Storage;

namespace InvoiceAI.Infrastructure.OrgMemory
{
    internal sealed class BackendOrgMemoryTransport : IOrgMemoryTransport
    {
        private readonly BackendClient _client;

        public BackendOrgMemoryTransport(BackendClient client)
        {
            _client = client;
        }

        public Task<MemoryTransfer> PushAsync(
            string companyScope, string mode, IReadOnlyList<MemoryEntry> entries)
        {
            return _client.PushOrgMemoryAsync(companyScope, mode, entries);
        }

        public Task<MemoryPage> PullAsync(string companyScope, long after, int limit)
        {
            return _client.PullOrgMemoryAsync(companyScope, after, limit);
        }
    }

    // What a sync needs to know about the station's session: the company scope
    // and the transport, or nothing when there is no connection through which
    // to transfer the knowledge.
    internal static class BackendOrgMemoryTarget
    {
        // The company is read at the moment the memory transfer runs, which
        // keeps one company's knowledge out of a session of another. The legacy
        // company uses the empty scope, any other company its own id.
        public static Func<OrgMemoryTarget> For(Func<string> companyId)
        {
            // A null result means no usable connection for the company read here, and no transfer
            // happens.
            return () =>
            {
                var company = companyId();
                var settings = ConnectedBackend.SettingsFor(company);
                if (settings == null)
                {
                    return null;
                }

                // The company is non-empty here, because ConnectedBackend refuses a connected
                // session without one. With legacy company "A", a session of "A" uses "" and a
                // session of "B" uses "B". When the legacy id is empty, every company uses "".
                var scope = PluginStoragePath.UseLegacyPath(company, settings.LegacyStorageCompanyId)
                    ? ""
                    : company;

                var transport = new BackendOrgMemoryTransport(
                    new BackendClient(settings.BackendBaseUrl, settings.OrganizationApiKey));
                // The scope and the transport come from one settings load, so they always describe
                // the same company.
                return new OrgMemoryTarget(scope, transport);
            };
        }
    }
}
