using System;
using Newtonsoft.Json;

namespace InvoiceAI.Domain
{
    // A dictionary entry that answered for a line: the product, its name and
    // the score.
    public sealed class AliasHit
    {
        /// <summary>
        /// These JSON names are the serialized form; renaming one changes what is written and read.
        /// </summary>
        [JsonProperty("productId")]
        public Guid ProductId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("score")]
        public int Score { get; set; }
    }
}
