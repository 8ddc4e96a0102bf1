/*
 * Collects CRM ids and company names reported by several sources and turns them into a
 * SyrveIdentity, with CrmIdNormalizer reducing each raw id to its digits first.
 */
using System.Collections.Generic;
using System.Linq;

namespace InvoiceAI.Infrastructure.Syrve
{
    internal static class CrmIdNormalizer
    {
        public static string Normalize(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            // Only ASCII digits survive, leading zeros included: " 00-12 34" becomes "001234",
            // while "000-000" or "n/a" return null.
            var digits = new string(raw.Where(c => c >= '0' && c <= '9').ToArray());
            if (digits.Length == 0 || digits.All(c => c == '0'))
                return null;
            return digits;
        }
    }

    internal sealed class SyrveIdentityBuilder
    {
        private readonly List<DetectedCrmId> _detected = new List<DetectedCrmId>();
        private string _companyId = "";
        private string _companyName = "";
        private string _licenseCompanyName = "";

        public void AddCrmId(string raw, CrmIdSource source)
        {
            var normalized = CrmIdNormalizer.Normalize(raw);
            if (normalized == null) return;
            // Duplicates are judged by value and source together, so one id reported by two
            // different sources is kept twice.
            var exists = _detected.Any(item =>
                item.Value == normalized && item.Source == source);
            if (exists) return;
            _detected.Add(new DetectedCrmId(normalized, source));
        }

        public void SetCompany(string id, string name)
        {
            // A blank argument never clears an earlier value, and a later non-blank call
            // overwrites it, so the last source to report a name wins.
            if (!string.IsNullOrWhiteSpace(id)) _companyId = id.Trim();
            if (!string.IsNullOrWhiteSpace(name)) _companyName = name.Trim();
        }

        public void SetLicenseCompany(string name)
        {
            if (!string.IsNullOrWhiteSpace(name)) _licenseCompanyName = name.Trim();
        }

        public SyrveIdentity Build() =>
            new SyrveIdentity(_detected, _companyId, _companyName, _licenseCompanyName);
    }
}
