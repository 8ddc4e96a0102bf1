/*
 * Lets each source add its own data to a shared identity builder.
 */
namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// Один источник данных о заведении.
    /// </summary>
    internal interface ISyrveIdentitySource
    {
        void Contribute(SyrveIdentityBuilder builder);
    }
}
