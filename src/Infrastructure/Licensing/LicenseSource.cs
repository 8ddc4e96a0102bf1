/*
 * Where the effective license came from, including the grace fallbacks.
 */
namespace InvoiceAI.Infrastructure.Licensing
{
    public enum LicenseSource
    {
        None,
        External,
        ExternalGrace,
        InternalFallback,
        Internal,
        LocalGrace
    }
}
