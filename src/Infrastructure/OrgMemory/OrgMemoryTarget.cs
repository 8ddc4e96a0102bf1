/*
 * Pairs the company scope with the transport a memory sync uses, and stores a null scope as the
 * empty scope.
 */
namespace InvoiceAI.Infrastructure.OrgMemory
{
    public sealed class OrgMemoryTarget
    {
        public OrgMemoryTarget(string companyScope, IOrgMemoryTransport transport)
        {
            CompanyScope = companyScope ?? "";
            Transport = transport;
        }

        public string CompanyScope { get; }

        public IOrgMemoryTransport Transport { get; }
    }
}
