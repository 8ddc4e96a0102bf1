using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Localization;
using Newtonsoft.Json.Linq;

namespace InvoiceAI.Infrastructure.Backend
{
    /// <summary>
    /// Структурный отказ привязки токена. Бэкенд отдает его поле <c>code</c> и наборы
    /// CRM-идентификаторов — адаптер сам собирает из них человекочитаемое
    /// объяснение на языке клиента.
    /// </summary>
    public sealed class ActivationRefusal
    {
        /// <summary>
        /// Never Unknown when built by TryParse.
        /// </summary>
        public ActivationRefusalReason Reason { get; }

        /// <summary>
        /// Текст <c>message</c> из ответа сервера либо пустая строка.
        /// </summary>
        public string ServerMessage { get; }

        /// <summary>CRM-идентификаторы, которые токен принимает — для отказа при несовпадении.</summary>
        public IReadOnlyList<string> ExpectedCrmIds { get; }

        /// <summary>CRM-идентификаторы хоста, с которого произошла попытка активации — для отказа при несовпадении.</summary>
        public IReadOnlyList<string> ReportedCrmIds { get; }

        /// <summary>Название заведения, сообщенное плагином, либо пустая строка, если параметр отсутствовал.</summary>
        public string ReportedCompany { get; }

        public ActivationRefusal(ActivationRefusalReason reason, string serverMessage,
            IEnumerable<string> expectedCrmIds, IEnumerable<string> reportedCrmIds, string reportedCompany)
        {
            Reason = reason;
            // Nulls become empty values, so Describe and DescribeReportedVenue can call Length and
            // Join without checks.
            ServerMessage = serverMessage ?? "";
            // ToList materializes the lazy query that ReadStrings returns over the JArray.
            ExpectedCrmIds = (expectedCrmIds ?? Enumerable.Empty<string>()).ToList();
            ReportedCrmIds = (reportedCrmIds ?? Enumerable.Empty<string>()).ToList();
            ReportedCompany = reportedCompany ?? "";
        }

        /// <summary>
        /// Разбирает тело ответа активации. Ответ без распознаваемого <c>code</c>
        /// разбора не дает.
        /// </summary>
        public static bool TryParse(JObject body, out ActivationRefusal refusal)
        {
            refusal = null;
            // A null body reads as a null code, which gives Unknown. Because of that, the later
            // body lookups are never reached with a null body.
            var reason = ParseReason(ReadString(body?["code"]));
            if (reason == ActivationRefusalReason.Unknown)
                return false;

            refusal = new ActivationRefusal(reason, ReadString(body["message"]),
                ReadStrings(body["expectedCrmIds"]), ReadStrings(body["reportedCrmIds"]),
                ReadString(body["reportedCompany"]));
            return true;
        }

        /// <summary>Человекочитаемое объяснение причины на языке плагина.</summary>
        public string Describe()
        {
            switch (Reason)
            {
                case ActivationRefusalReason.CrmMismatch:
                    return Strings.Format("Activation_CrmMismatch",
                        string.Join(", ", ExpectedCrmIds), DescribeReportedVenue());
                case ActivationRefusalReason.CrmUnknown:
                    return Strings.Get("Activation_CrmUnknown");
                case ActivationRefusalReason.PluginUpdateRequired:
                    return Strings.Get("Activation_PluginUpdateRequired");
                case ActivationRefusalReason.CodeUsed:
                    return Strings.Get("Activation_CodeUsed");
                case ActivationRefusalReason.CodeRevoked:
                    return Strings.Get("Activation_CodeRevoked");
                // Reached only for Unknown, which only the constructor can produce. It falls back
                // to the server text, which may be empty.
                default:
                    return ServerMessage;
            }
        }

        private string DescribeReportedVenue()
        {
            var ids = string.Join(", ", ReportedCrmIds);
            // An empty company name selects the template that shows only the ids.
            return ReportedCompany.Length > 0
                ? Strings.Format("Activation_VenueNamed", ReportedCompany, ids)
                : Strings.Format("Activation_VenueById", ids);
        }

        private static ActivationRefusalReason ParseReason(string code)
        {
            switch (code)
            {
                case "crm_mismatch": return ActivationRefusalReason.CrmMismatch;
                case "crm_unknown": return ActivationRefusalReason.CrmUnknown;
                case "plugin_update_required": return ActivationRefusalReason.PluginUpdateRequired;
                case "activation_code_used": return ActivationRefusalReason.CodeUsed;
                case "activation_code_revoked": return ActivationRefusalReason.CodeRevoked;
                default: return ActivationRefusalReason.Unknown;
            }
        }

        private static string ReadString(JToken token)
        {
            // Numbers, JSON null and objects read as null; they are not converted to text.
            return token != null && token.Type == JTokenType.String ? (string)token : null;
        }

        private static IEnumerable<string> ReadStrings(JToken token)
        {
            // A missing or non-array token gives an empty list. Non-string and blank items are
            // dropped. Example: ["A", 5, " "] gives ["A"].
            return (token as JArray)?.Select(ReadString).Where(item => !string.IsNullOrWhiteSpace(item))
                   ?? Enumerable.Empty<string>();
        }
    }

    /// <summary>
    /// Бэкенд отказал в привязке. <see cref="Exception.Message"/> уже сформирован и готов
    /// к показу клиенту.
    /// </summary>
    public sealed class ActivationRefusedException : Exception
    {
        public ActivationRefusal Refusal { get; }

        /// <summary>
        /// The message is built once, here. A null refusal throws before Refusal is assigned.
        /// </summary>
        public ActivationRefusedException(ActivationRefusal refusal) : base(refusal.Describe())
        {
            Refusal = refusal;
        }
    }
}
