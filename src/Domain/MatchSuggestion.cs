using System;
using Newtonsoft.Json;

namespace InvoiceAI.Domain
{
    // One catalogue product offered for a line, so the operator may switch
    // (or choose) without opening Syrve Client.
    public sealed class MatchSuggestion
    {
        /// <summary>
        /// These JSON names are the serialized form; renaming one changes what is written and read.
        /// </summary>
        [JsonProperty("productId")]
        public Guid ProductId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// The score is carried as given; nothing here bounds it.
        /// </summary>
        [JsonProperty("score")]
        public int Score { get; set; }

        // Where the candidate came from.
        [JsonProperty("source")]
        public SuggestionSource Source { get; set; }

        [JsonProperty("ready")]
        public bool Ready { get; set; }
    }
}
