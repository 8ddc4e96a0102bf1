/*
 * Shared OCR quota threshold that decides when the low-limit warning appears.
 */
namespace InvoiceAI.Infrastructure.Backend
{
    public static class OcrQuota
    {
        /// <summary>Доля остатка, начиная с которой на экране появляется предупреждение о лимите.</summary>
        public const double LowFraction = 0.2;
    }
}
