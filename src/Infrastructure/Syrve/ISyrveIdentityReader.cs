/*
 * Reads the current Syrve identity as a single value.
 */
namespace InvoiceAI.Infrastructure.Syrve
{
    internal interface ISyrveIdentityReader
    {
        SyrveIdentity Read();
    }
}
