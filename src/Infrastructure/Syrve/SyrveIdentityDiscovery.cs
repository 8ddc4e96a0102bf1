/*
 * Builds a SyrveIdentity from a set of sources that each add what they can find.
 * SyrveIdentityReader runs every source in order against one SyrveIdentityBuilder and then builds
 * the result. The builder normalizes CRM ids through CrmIdNormalizer, drops repeated ids and
 * ignores blank company values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace InvoiceAI.Infrastructure.Syrve
{
    internal static class CrmIdNormalizer
    {
        /// <summary>
        /// Keeps only the ASCII digits, so "CRM-00123" becomes "00123" with its leading zeros kept.
        /// It returns null when no digits are left or all of them are zero, as in "000".
        /// </summary>
        public static string? Normalize(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var digits = new string(raw.Where(c => c >= '0' && c <= '9').ToArray());
            return digits.Length == 0 || digits.All(c => c == '0') ? null : digits;
        }
    }

    internal sealed class SyrveIdentityBuilder
    {
        private readonly List<DetectedCrmId> _detected = new List<DetectedCrmId>();
        private string _companyId = "";
        private string _companyName = "";
        private string _licenseCompanyName = "";

        public void AddCrmId(string? raw, CrmIdSource source)
        {
            var value = CrmIdNormalizer.Normalize(raw);
            // Duplicates are judged on value and source together, so one id read from two sources
            // is stored twice.
            if (value is not null && !_detected.Any(item => item.Value == value && item.Source == source))
                _detected.Add(new DetectedCrmId(value, source));
        }

        public void SetCompany(string? id, string? name)
        {
            // Blank values are ignored, so a later source cannot erase a name an earlier one
            // found, while a later non-blank value replaces it.
            if (!string.IsNullOrWhiteSpace(id)) _companyId = id.Trim();
            if (!string.IsNullOrWhiteSpace(name)) _companyName = name.Trim();
        }

        public void SetLicenseCompany(string? name)
        {
            if (!string.IsNullOrWhiteSpace(name)) _licenseCompanyName = name.Trim();
        }

        public SyrveIdentity Build() => new SyrveIdentity(
            _detected, _companyId, _companyName, _licenseCompanyName);
    }

    internal sealed class SyrveIdentityReader : ISyrveIdentityReader
    {
        private readonly IReadOnlyList<ISyrveIdentitySource> _sources;

        public SyrveIdentityReader(IEnumerable<ISyrveIdentitySource> sources)
        {
            _sources = (sources ?? throw new ArgumentNullException(nameof(sources))).ToList();
        }

        public SyrveIdentity Read()
        {
            var builder = new SyrveIdentityBuilder();
            foreach (var source in _sources)
            {
                // Sources run in list order. Anything a failing source added before it threw stays
                // in the builder.
                try { source.Contribute(builder); }
                catch { /* an unreadable optional source is not fatal */ }
            }
            return builder.Build();
        }
    }
}
