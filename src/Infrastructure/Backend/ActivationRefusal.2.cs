/*
 * Turns a refusal body from the plugin activation endpoint into a typed reason, plus the CRM IDs
 * and company the server compared, and renders it as a localized message. TryParse is the entry
 * point for JSON. It maps the code field to a reason and gives up on any unrecognized code. The
 * constructor normalizes nulls, so Describe and DescribeReportedVenue can join lists and test
 * lengths without null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Localization;
using Newtonsoft.Json.Linq;

namespace InvoiceAI.Infrastructure.Backend
{
    public sealed class ActivationRefusal
    {
        public ActivationRefusalReason Reason { get; }
        public string ServerMessage { get; }
        public IReadOnlyList<string> ExpectedCrmIds { get; }
        public IReadOnlyList<string> ReportedCrmIds { get; }
        public string ReportedCompany { get; }

        /// <summary>
        /// Null strings become empty and null sequences become empty lists; ToList also
        /// materializes the lazy sequences that ReadStrings returns.
        /// </summary>
        public ActivationRefusal(ActivationRefusalReason reason, string serverMessage,
            IEnumerable<string> expectedCrmIds, IEnumerable<string> reportedCrmIds, string reportedCompany)
        {
            Reason = reason;
            ServerMessage = serverMessage ?? "";
            ExpectedCrmIds = (expectedCrmIds ?? Enumerable.Empty<string>()).ToList();
            ReportedCrmIds = (reportedCrmIds ?? Enumerable.Empty<string>()).ToList();
            ReportedCompany = reportedCompany ?? "";
        }

        /// <summary>
        /// Returns false with refusal null when body is null, when code is missing or not a JSON
        /// string, or when code is none of the five known values, so Unknown never comes out of
        /// this method. A missing message, company or ID array becomes an empty value.
        /// </summary>
        public static bool TryParse(JObject body, out ActivationRefusal refusal)
        {
            refusal = null;
            var reason = ParseReason(ReadString(body?["code"]));
            if (reason == ActivationRefusalReason.Unknown) return false;
            refusal = new ActivationRefusal(
                reason, ReadString(body["message"]),
                ReadStrings(body["expectedCrmIds"]), ReadStrings(body["reportedCrmIds"]),
                ReadString(body["reportedCompany"]));
            return true;
        }

        /// <summary>
        /// Only CrmMismatch uses the stored IDs, and the other known reasons return fixed text. The
        /// default branch is reachable only when a caller constructs a refusal with Unknown, and it
        /// falls back to the server's own message.
        /// </summary>
        public string Describe()
        {
            switch (Reason)
            {
                case ActivationRefusalReason.CrmMismatch:
                    return Strings.Format("Activation_CrmMismatch", string.Join(", ", ExpectedCrmIds), DescribeReportedVenue());
                case ActivationRefusalReason.CrmUnknown:
                    return Strings.Get("Activation_CrmUnknown");
                case ActivationRefusalReason.PluginUpdateRequired:
                    return Strings.Get("Activation_PluginUpdateRequired");
                case ActivationRefusalReason.CodeUsed:
                    return Strings.Get("Activation_CodeUsed");
                case ActivationRefusalReason.CodeRevoked:
                    return Strings.Get("Activation_CodeRevoked");
                default:
                    return ServerMessage;
            }
        }

        /// <summary>
        /// Picks the named variant only when a company was reported. For example, reported IDs a
        /// and b with no company give the by-ID text with "a, b"; an empty list yields an empty ID
        /// string.
        /// </summary>
        private string DescribeReportedVenue()
        {
            var ids = string.Join(", ", ReportedCrmIds);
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
            => token != null && token.Type == JTokenType.String ? (string)token : null;

        /// <summary>
        /// Anything but a JSON array yields an empty sequence; inside an array, non-string items
        /// and blank strings are dropped.
        /// </summary>
        private static IEnumerable<string> ReadStrings(JToken token)
        {
            if (!(token is JArray array)) return Enumerable.Empty<string>();
            return array.Select(ReadString).Where(item => !string.IsNullOrWhiteSpace(item));
        }
    }
}
