/*
 * Three outcomes of an external license check: active, denied or unavailable.
 */
namespace InvoiceAI.Infrastructure.Licensing
{
    /// <summary>
    /// Исход проверки внешней лицензии.
    /// </summary>
    public enum LicenseState
    {
        Active,

        Denied,

        Unavailable
    }
}
