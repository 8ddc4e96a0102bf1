using System;

namespace InvoiceAI.Application.AliasDictionary
{
    /// <summary>
    /// One row of the shop's alias dictionary, as the plugin holds it — the keys are the lowercased
    /// name the matcher itself compares by (<c>NameKey</c>), so a lookup is the same comparison the
    /// matcher would have made by hand.
    /// </summary>
    /// <remarks>
    /// <see cref="Ready"/> is the band for this target; a row without it defaults to not ready.
    /// </remarks>
    public sealed class AliasEntry
    {
        /// <summary>
        /// Keys are stored as given, neither trimmed nor lowercased, so callers pass NameKey
        /// values.
        /// </summary>
        public AliasEntry(string supplierKey, string aliasKey, string targetName, bool ready = false)
        {
            SupplierKey = supplierKey;
            AliasKey = aliasKey;
            TargetName = targetName;
            Ready = ready;
        }

        /// <summary>The supplier's <c>NameKey</c> — dictionaries are one per supplier.</summary>
        public string SupplierKey { get; }

        /// <summary>The printed spelling's <c>NameKey</c>.</summary>
        public string AliasKey { get; }

        /// <summary>The catalogue name the operator chose for it.</summary>
        public string TargetName { get; }

        /// <summary>
        /// Whether a suggestion pointing at this target is ready or a bare candidate for the
        /// operator to weigh.
        /// </summary>
        public bool Ready { get; }
    }

    /// <summary>
    /// What an alias points at: the product's name — resolved against the catalogue at match time —
    /// and whether it is ready.
    /// </summary>
    public sealed class AliasTarget
    {
        public AliasTarget(string name, bool ready)
        {
            Name = name;
            Ready = ready;
        }

        public string Name { get; }
        public bool Ready { get; }
    }

    /// <summary>
    /// The shop's alias dictionary as the plugin holds it in memory, so a line is compared against
    /// the table with no remote call. The matcher only ever reads it.
    /// </summary>
    /// <remarks>
    /// The first row for a supplier and spelling wins; later duplicates are ignored.
    /// </remarks>
    public sealed class AliasDictionarySnapshot
    {
        /// <summary>
        /// Joining with a control character keeps ("ab", "c") and ("a", "bc") from sharing a key.
        /// Entries splits at its first occurrence.
        /// </summary>
        private const char KeySeparator = '\u001F';

        /// <summary>Everything held.</summary>
        public int Count
        {
            // Counts the supplier-and-spelling pairs kept, not the rows passed in. Blank and
            // duplicate rows are not counted.
            get { return _targets.Count; }
        }

        public AliasDictionarySnapshot(int? version, System.Collections.Generic.IEnumerable<AliasEntry> entries)
        {
            Version = version;
            // Ordinal comparison: keys match only exactly, case included, so both the stored side
            // and the lookup side pass NameKey values.
            _targets = new System.Collections.Generic.Dictionary<string, AliasTarget>(
                System.StringComparer.Ordinal);
            if (entries == null)
            {
                return;
            }
            foreach (var entry in entries)
            {
                // A row missing any part can never be matched, so it is skipped.
                if (entry == null
                    || string.IsNullOrWhiteSpace(entry.SupplierKey)
                    || string.IsNullOrWhiteSpace(entry.AliasKey)
                    || string.IsNullOrWhiteSpace(entry.TargetName))
                {
                    continue;
                }
                var key = Key(entry.SupplierKey, entry.AliasKey);
                // A later row for the same supplier and spelling is ignored, so the input order
                // decides the target.
                if (_targets.ContainsKey(key))
                {
                    continue;
                }
                // Only the target name is trimmed; keys keep their exact spelling for the ordinal
                // lookup.
                _targets[key] = new AliasTarget(entry.TargetName.Trim(), entry.Ready);
            }
        }

        /// <summary>
        /// One shared empty snapshot with no version. The table is only filled in the constructor,
        /// so nothing can change it.
        /// </summary>
        public static readonly AliasDictionarySnapshot Empty =
            new AliasDictionarySnapshot(null, new AliasEntry[0]);

        public int? Version { get; }

        private readonly System.Collections.Generic.Dictionary<string, AliasTarget> _targets;

        /// <summary>
        /// The target for this supplier and spelling — or <c>null</c> when there is none.
        /// </summary>
        public AliasTarget TargetFor(string supplierKey, string aliasKey)
        {
            // Blank keys were never stored, so an empty key returns no target without a lookup.
            if (string.IsNullOrEmpty(supplierKey) || string.IsNullOrEmpty(aliasKey))
            {
                return null;
            }
            AliasTarget target;
            return _targets.TryGetValue(Key(supplierKey, aliasKey), out target)
                ? target
                : null;
        }

        /// <summary>
        /// Every row, flat.
        /// </summary>
        public System.Collections.Generic.IEnumerable<AliasEntry> Entries()
        {
            // Dictionary enumeration order is not guaranteed, so rows come out in no set order.
            foreach (var item in _targets)
            {
                int split = item.Key.IndexOf(KeySeparator);
                yield return new AliasEntry(
                    item.Key.Substring(0, split),
                    item.Key.Substring(split + 1),
                    item.Value.Name,
                    item.Value.Ready);
            }
        }

        private static string Key(string supplierKey, string aliasKey)
        {
            return supplierKey + KeySeparator + aliasKey;
        }
    }

    /// <summary>Wire spelling of <see cref="AliasMode"/>.</summary>
    public static class AliasModes
    {
        /// <summary>Unknown spellings read as off.</summary>
        public static AliasMode Parse(string raw)
        {
            // Case-sensitive, and null falls to the default: "Shadow" or a missing value reads as
            // off.
            switch (raw)
            {
                case "shadow": return AliasMode.Shadow;
                case "suggest": return AliasMode.Suggest;
                default: return AliasMode.Off;
            }
        }

        public static string WireName(AliasMode mode)
        {
            switch (mode)
            {
                case AliasMode.Shadow: return "shadow";
                case AliasMode.Suggest: return "suggest";
                default: return "off";
            }
        }

        /// <summary>Only shadow and suggest look the dictionary up.</summary>
        public static bool LooksUp(this AliasMode mode)
        {
            // Off, and any value outside the enum, never look the dictionary up.
            return mode == AliasMode.Shadow || mode == AliasMode.Suggest;
        }
    }
}
