/*
 * Returns the current Syrve session credentials.
 */
namespace InvoiceAI.Infrastructure.Syrve
{
    internal interface ISyrveSessionCredentialsProvider
    {
        SyrveSessionCredentials Current();
    }
}
