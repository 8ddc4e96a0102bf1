/*
 * Returns the current plugin identity on each call to Current.
 */
namespace InvoiceAI.Infrastructure.Backend
{
    internal interface IPluginIdentityProvider
    {
        PluginIdentity Current();
    }
}
