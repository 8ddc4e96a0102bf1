/*
 * Holds the detected identity of the customer's own Syrve company: CRM ids found together with
 * where each was found, plus company and license names, all fixed when the object is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// One CRM id value together with the source it was read from. The same value can occur once
    /// for each source.
    /// </summary>
    internal sealed class DetectedCrmId
    {
        public string Value { get; }
        public CrmIdSource Source { get; }
        public DetectedCrmId(string value, CrmIdSource source) { Value = value; Source = source; }
    }

    /// <summary>Immutable snapshot of the customer's own Syrve/Resto company identity.</summary>
    internal sealed class SyrveIdentity
    {
        public static readonly SyrveIdentity Empty = new SyrveIdentity(
            Array.Empty<DetectedCrmId>(), "", "", "");

        public SyrveIdentity(
            IEnumerable<DetectedCrmId> detected,
            string companyId,
            string companyName,
            string licenseCompanyName)
        {
            // Null inputs become an empty list and empty strings, so readers never have to check
            // for null. The list is copied, so later changes to the caller's collection do not
            // show here.
            Detected = (detected ?? Enumerable.Empty<DetectedCrmId>()).ToList();
            CompanyId = companyId ?? "";
            CompanyName = companyName ?? "";
            LicenseCompanyName = licenseCompanyName ?? "";
        }

        public IReadOnlyList<DetectedCrmId> Detected { get; }
        /// <summary>
        /// Removes duplicates, so an id found by two sources is listed once.
        /// </summary>
        public IReadOnlyList<string> CrmIds => Detected.Select(item => item.Value).Distinct().ToList();
        public bool HasCrmId => Detected.Count > 0;
        public string CompanyId { get; }
        public string CompanyName { get; }
        public string LicenseCompanyName { get; }
        /// <summary>
        /// Prefers the company name and falls back to the license name. It is empty when neither is
        /// known.
        /// </summary>
        public string DisplayName => CompanyName.Length > 0 ? CompanyName : LicenseCompanyName;
    }
}
