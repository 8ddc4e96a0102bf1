namespace InvoiceAI.Application.AliasDictionary
{
    /// <summary>
    /// The answer about the dictionary — the mode and the version it is at.
    /// </summary>
    /// <remarks>
    /// Kept apart from the table itself: the announcement is cheap, and it may carry a mode and no
    /// version when the shop's table is empty.
    /// </remarks>
    public sealed class AliasAnnouncement
    {
        public AliasAnnouncement(AliasMode mode, int? version)
        {
            Mode = mode;
            Version = version;
        }

        /// <summary>
        /// The announced mode — <see cref="AliasMode.Off"/> when nothing could be learned.
        /// </summary>
        public AliasMode Mode { get; }

        /// <summary>The version published for this shop, when it has one.</summary>
        public int? Version { get; }

        /// <summary>
        /// One shared instance serves every caller, since its properties have no setters.
        /// </summary>
        public static AliasAnnouncement Off { get; } =
            new AliasAnnouncement(AliasMode.Off, null);
    }
}
