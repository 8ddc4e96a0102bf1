/*
 * Normalizes supplier card input once for every route. Fields are trimmed with null read as empty,
 * the name must remain non-empty, and the taxpayer number keeps only ASCII digits. ResolveCode
 * gives the code to send, generating one from an id when the card has none.
 */
using System;
using System.Linq;
using InvoiceAI.Localization;

namespace InvoiceAI.Application.Importing
{
    /// <summary>
    /// Данные карточки сотрудника, из которых собирается запрос создания.
    /// Нормализация держится в одном месте: так одни и те же правила получает любой маршрут,
    /// и так её покрывают юнит-тестами без сети, БД и WinForms.
    /// </summary>
    internal sealed class SupplierDraft
    {
        private const string GeneratedCodePrefix = "OCR-SUP-";
        private const int GeneratedCodeIdLength = 10;

        public string Name { get; }

        public string TaxpayerIdNumber { get; }

        public string Code { get; }

        /// <summary>Только цифры ИНН: Syrve хранит идентификатор без разделителей.</summary>
        public string TaxpayerIdDigits { get; }

        public SupplierDraft(string name, string taxpayerIdNumber, string code)
        {
            Name = (name ?? "").Trim();
            // Trimming runs first, so a whitespace-only name throws here too.
            if (Name.Length == 0) throw new ArgumentException(Strings.Get("SupplierCreate_NameRequired"), nameof(name));
            TaxpayerIdNumber = (taxpayerIdNumber ?? "").Trim();
            Code = (code ?? "").Trim();
            // Keeps only 0 through 9; for example, "77 01-23" becomes "770123".
            TaxpayerIdDigits = new string(
                TaxpayerIdNumber.Where(c => c >= '0' && c <= '9').ToArray());
        }

        /// <summary>
        /// Example: an empty code with an id whose N form starts abcdef0123 gives
        /// OCR-SUP-abcdef0123; a non-empty code is returned unchanged.
        /// </summary>
        public string ResolveCode(Guid id)
        {
            // Пустой код сервер зарегистрировал бы первым, и второе обращение с пустым кодом
            // немо превратилось бы в быстрый путь «уже есть». Свой код даёт заведениям
            // без конвенции «код = ИНН» обычную повторную отправку.
            return Code.Length > 0 ? Code : GeneratedCodePrefix + id.ToString("N").Substring(0, GeneratedCodeIdLength);
        }
    }
}
