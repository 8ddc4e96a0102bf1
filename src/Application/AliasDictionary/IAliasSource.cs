using System;

namespace InvoiceAI.Application.AliasDictionary
{
    /// <summary>
    /// Where the plugin reads the shop's alias dictionary from — an in-memory snapshot, never the
    /// web.
    /// </summary>
    public interface IAliasSource
    {
        /// <summary>
        /// The shop's mode.
        /// </summary>
        AliasMode Mode { get; }

        /// <summary>
        /// The version the snapshot is at, or null when none is held.
        /// </summary>
        int? Version { get; }

        /// <summary>
        /// The target for this spelling, or null when there is none. <c>supplierKey</c> and
        /// <c>aliasKey</c> are the lowercased names the matcher compares by (<c>NameKey</c>).
        /// </summary>
        AliasTarget TargetFor(string supplierKey, string aliasKey);
    }
}
