/*
 * Immutable result of CRM id detection: DetectedCrmId pairs a normalized id with where it came
 * from, and SyrveIdentity bundles those ids with the company and license names, replacing nulls
 * with empty strings.
 */
using System.Collections.Generic;
using System.Linq;

namespace InvoiceAI.Infrastructure.Syrve
{
    internal sealed class DetectedCrmId
    {
        public string Value { get; }
        public CrmIdSource Source { get; }

        public DetectedCrmId(string value, CrmIdSource source)
        {
            Value = value;
            Source = source;
        }
    }

    internal sealed class SyrveIdentity
    {
        public static readonly SyrveIdentity Empty =
            new SyrveIdentity(new DetectedCrmId[0], "", "", "");

        public IReadOnlyList<DetectedCrmId> Detected { get; }
        public string CompanyId { get; }
        public string CompanyName { get; }
        public string LicenseCompanyName { get; }

        public SyrveIdentity(
            IEnumerable<DetectedCrmId> detected,
            string companyId,
            string companyName,
            string licenseCompanyName)
        {
            // Copied into a new list, so later additions to the builder's list don't alter an
            // identity already built.
            Detected = (detected ?? Enumerable.Empty<DetectedCrmId>()).ToList();
            CompanyId = companyId ?? "";
            CompanyName = companyName ?? "";
            LicenseCompanyName = licenseCompanyName ?? "";
        }

        /// <summary>
        /// A value found by two sources appears once; for example, 12345 reported by two sources
        /// yields a single entry.
        /// </summary>
        public IReadOnlyList<string> CrmIds =>
            Detected.Select(item => item.Value).Distinct().ToList();

        public bool HasCrmId => Detected.Count > 0;

        /// <summary>
        /// Falls back to the license company name only when CompanyName is empty; when both are
        /// empty the result is an empty string.
        /// </summary>
        public string DisplayName =>
            CompanyName.Length > 0 ? CompanyName : LicenseCompanyName;
    }
}
