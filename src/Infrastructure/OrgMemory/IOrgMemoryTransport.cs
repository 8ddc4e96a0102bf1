using System.Collections.Generic;
using System.Threading.Tasks;
using InvoiceAI.Application.OrgMemory;
using InvoiceAI.Infrastructure.Backend;

namespace InvoiceAI.Infrastructure.OrgMemory
{
    /// <summary>Pushes local memory entries to the server and pulls the server's log after a cursor.</summary>
    public interface IOrgMemoryTransport
    {
        Task<MemoryTransfer> PushAsync(string companyScope, string mode, IReadOnlyList<MemoryEntry> entries);
        Task<MemoryPage> PullAsync(string companyScope, long after, int limit);
    }
}
