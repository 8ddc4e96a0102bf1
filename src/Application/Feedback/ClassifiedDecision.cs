namespace InvoiceAI.Application.Feedback
{
    /// <summary>
    /// How the operator finally accepted the line.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is the teaching signal of the whole loop, so the values are a contract.
    /// <see cref="AcceptedReady"/> and <see cref="ConfirmedReview"/> are kept apart: if
    /// "confirmed" were lumped together with "accepted a ready line", the suggestions the matcher
    /// is most sure about and those it is unsure about could not be told apart.
    /// </para>
    /// <para><see cref="AcceptedMemory"/> marks lines the matcher placed on its own — the operator made nothing. They are counted
    /// separately.</para>
    /// </remarks>
    public enum MatchDecision
    {
        /// <summary>
        /// The payload carries WireName, not the numeric value, so what is sent does not depend on
        /// the order of these members.
        /// </summary>
        AcceptedReady,
        AcceptedMemory,
        PickedFromList,
        PickedBySearch,
        ConfirmedReview,
        CreatedProduct,
    }

    /// <summary>
    /// A decision out of those the statistic keeps.
    /// </summary>
    /// <remarks>
    /// Two kinds of line carry no usable decision and are not in here: one the operator crossed out
    /// — a line he removed again need not have been badly matched — and one he added by hand, which
    /// has nothing to compare with.
    /// </remarks>
    public sealed class ClassifiedDecision
    {
        /// <summary>
        /// The rank is taken as given. The classifier passes one only with PickedFromList, and only
        /// when it is positive.
        /// </summary>
        public ClassifiedDecision(MatchDecision decision, int? pickedRank = null)
        {
            Decision = decision;
            PickedRank = pickedRank;
        }

        public MatchDecision Decision { get; }

        /// <summary>Set for <see cref="MatchDecision.PickedFromList"/> only, 1-based.</summary>
        public int? PickedRank { get; }

        /// <summary>The decision's name on the wire.</summary>
        public string WireName
        {
            get
            {
                switch (Decision)
                {
                    case MatchDecision.AcceptedReady: return "accepted_ready";
                    case MatchDecision.AcceptedMemory: return "accepted_memory";
                    case MatchDecision.PickedFromList: return "picked_from_list";
                    case MatchDecision.PickedBySearch: return "picked_by_search";
                    case MatchDecision.ConfirmedReview: return "confirmed_review";
                    // Every value without its own case goes out as "created_product", including
                    // any member added later. A new member needs its own case here.
                    default: return "created_product";
                }
            }
        }
    }
}
