using Newtonsoft.Json;

namespace InvoiceAI.Domain
{
    // How the operator settled a line: from the list, by a search, or by
    // creating a new product.
    public sealed class OperatorChoice
    {
        [JsonProperty("channel")]
        public ChoiceChannel Channel { get; set; }

        /// <summary>
        /// Set only for a list pick; null for a search and for a created product.
        /// </summary>
        [JsonProperty("rank")]
        public int? Rank { get; set; }

        /// <summary>
        /// True for every search. For a list pick, it is true when the operator had typed at some
        /// point.
        /// </summary>
        [JsonProperty("usedSearch")]
        public bool UsedSearch { get; set; }

        public static OperatorChoice FromList(int rank, bool usedSearch = false)
        {
            return new OperatorChoice { Channel = ChoiceChannel.List, Rank = rank, UsedSearch = usedSearch };
        }

        // A pick made while a query was entered counts as a search; otherwise
        // it is the place on the list.
        public static OperatorChoice FromPicker(bool queryEntered, bool everTyped, int place)
        {
            // Typing that was later cleared still yields a list pick, with UsedSearch set from
            // everTyped.
            if (!queryEntered)
            {
                // The place is stored as given; nothing here fixes whether counting starts at 0 or
                // 1.
                return FromList(place, everTyped);
            }
            return FromSearch();
        }

        public static OperatorChoice FromSearch()
        {
            return new OperatorChoice { Channel = ChoiceChannel.Search, UsedSearch = true };
        }

        public static OperatorChoice CreatedNew()
        {
            // Leaves Rank null and UsedSearch false.
            return new OperatorChoice { Channel = ChoiceChannel.Created };
        }
    }
}
