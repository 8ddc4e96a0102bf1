using System;

namespace InvoiceAI.Application.OrgMemory
{
    /// <summary>
    /// One row a plugin keeps between invoices.
    ///
    /// What a kind means belongs to the plugin that owns it; the host only
    /// stores it.
    /// </summary>
    public sealed class MemoryEntry : IEquatable<MemoryEntry>
    {
        public MemoryEntry(string kind, string key, string value)
        {
            Kind = kind ?? throw new ArgumentNullException(nameof(kind));
            Key = key ?? throw new ArgumentNullException(nameof(key));
            // A null value is stored as empty, so null and "" make equal entries and hashing never
            // meets a null.
            Value = value ?? string.Empty;
        }

        public string Kind { get; }
        public string Key { get; }
        public string Value { get; }

        /// <summary>
        /// The kind and the key, separated by '|'. Case counts: «Яблоко» and
        /// «яблоко» are two different rows.
        /// </summary>
        public string Identity => Kind + "|" + Key;

        /// <summary>
        /// Value is compared too: two rows with the same Identity but different values are not
        /// equal. Comparison is ordinal and case-sensitive.
        /// </summary>
        public bool Equals(MemoryEntry other)
        {
            return other != null &&
                   Kind == other.Kind &&
                   Key == other.Key &&
                   Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MemoryEntry);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The constructor makes all three fields non-null, and unchecked lets the 397
                // multiplier wrap instead of throwing.
                var hash = Kind.GetHashCode();
                hash = hash * 397 ^ Key.GetHashCode();
                hash = hash * 397 ^ Value.GetHashCode();
                return hash;
            }
        }
    }
}
