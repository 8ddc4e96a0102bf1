using System.Collections.Generic;

namespace InvoiceAI.Application.AliasDictionary
{
    /// <summary>
    /// One answer of the dictionary endpoint to a download — the table, or why there is none.
    /// </summary>
    /// <remarks>
    /// Public because it crosses the assembly boundary: the plugin's transport builds one.
    /// </remarks>
    public sealed class AliasDictionaryPage
    {
        /// <summary>
        /// Private, so a page comes only from Ok or Failed, which keep Succeeded and Error
        /// consistent.
        /// </summary>
        private AliasDictionaryPage()
        {
        }

        /// <summary>Whether the endpoint answered with something this client understands.</summary>
        public bool Succeeded { get; private set; }

        /// <summary>What went wrong — when it did not.</summary>
        public string Error { get; private set; }

        public AliasMode Mode { get; private set; }

        /// <summary>The published version; null when there is none.</summary>
        public int? Version { get; private set; }

        /// <summary>
        /// The endpoint reported the version the caller already holds — a definitive answer with
        /// nothing to read.
        /// </summary>
        public bool Unchanged { get; private set; }

        /// <summary>The entry cap was reached.</summary>
        public bool Truncated { get; private set; }

        /// <summary>
        /// Never null: both factories leave an empty array when there are no entries.
        /// </summary>
        public IReadOnlyList<AliasEntry> Entries { get; private set; } = new AliasEntry[0];

        public static AliasDictionaryPage Ok(
            AliasMode mode,
            int? version,
            bool unchanged,
            bool truncated,
            IReadOnlyList<AliasEntry> entries)
        {
            return new AliasDictionaryPage
            {
                Succeeded = true,
                Mode = mode,
                Version = version,
                Unchanged = unchanged,
                Truncated = truncated,
                Entries = entries ?? new AliasEntry[0],
            };
        }

        public static AliasDictionaryPage Failed(string error)
        {
            // A failed page keeps the defaults: mode Off, no version, no entries.
            return new AliasDictionaryPage { Succeeded = false, Error = error ?? "" };
        }
    }
}
