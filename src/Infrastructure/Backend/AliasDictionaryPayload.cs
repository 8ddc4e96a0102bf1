/*
 * Newtonsoft.Json binds an alias dictionary response to these two classes by their JsonProperty
 * names: a header with mode, version and two flags, plus a list of entries keyed by supplier and
 * alias.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace InvoiceAI.Infrastructure.Backend
{
    internal sealed class AliasDictionaryPayload
    {
        [JsonProperty("mode")] public string Mode { get; set; }
        /// <summary>
        /// Nullable, so a response without a version leaves it null rather than 0.
        /// </summary>
        [JsonProperty("version")] public int? Version { get; set; }
        [JsonProperty("unchanged")] public bool Unchanged { get; set; }
        [JsonProperty("truncated")] public bool Truncated { get; set; }
        [JsonProperty("entries")] public List<AliasEntryPayload> Entries { get; set; }
    }

    internal sealed class AliasEntryPayload
    {
        [JsonProperty("supplierKey")] public string SupplierKey { get; set; }
        [JsonProperty("aliasKey")] public string AliasKey { get; set; }
        [JsonProperty("targetName")] public string TargetName { get; set; }
        [JsonProperty("ready")] public bool Ready { get; set; }
    }
}
