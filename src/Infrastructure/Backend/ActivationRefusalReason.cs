/*
 * Reasons for refusing activation, covering CRM mismatches, required plugin updates and used or
 * revoked codes.
 */
namespace InvoiceAI.Infrastructure.Backend
{
    /// <summary>Почему сервер отказал в активации. Неизвестная причина — Unknown, а не разбор текста ответа.</summary>
    public enum ActivationRefusalReason
    {
        Unknown,
        CrmMismatch,
        CrmUnknown,
        PluginUpdateRequired,
        CodeUsed,
        CodeRevoked
    }
}
