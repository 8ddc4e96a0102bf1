using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace InvoiceAI.Application.Feedback
{
    /// <summary>What a shop sends with one finished form — its matching-hit-rate statistic's raw material.</summary>
    /// <remarks>
    /// <para>Sent once per invoice, at the end of the session — never line by line.</para>
    /// <para>The payload is capped at <c>MatchFeedbackBuilder.MaxLinesPerPayload</c> lines (a longer
    /// invoice is split into several).</para>
    /// </remarks>
    public sealed class MatchFeedbackPayload
    {
        /// <summary>
        /// Stamped on every payload by the property initializer below; the builder never sets it.
        /// </summary>
        public const int SchemaVersionNumber = 1;

        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; } = SchemaVersionNumber;

        /// <summary>
        /// Every payload of a split invoice carries the same id and the same session figures.
        /// </summary>
        [JsonProperty("invoiceId")]
        public Guid InvoiceId { get; set; }

        /// <summary>The supplier's name key — see NameKey.</summary>
        [JsonProperty("supplierKey")]
        public string SupplierKey { get; set; }

        [JsonProperty("pluginVersion")]
        public string PluginVersion { get; set; }

        [JsonProperty("matcherVersion")]
        public string MatcherVersion { get; set; }

        /// <summary>The dictionary version the session matched against, when there was one.</summary>
        [JsonProperty("dictionaryVersion")]
        public int? DictionaryVersion { get; set; }

        [JsonProperty("session")]
        public FeedbackSessionPayload Session { get; set; }

        /// <summary>
        /// Starts empty, so a payload that is never filled still serialises "lines" as an empty
        /// array.
        /// </summary>
        [JsonProperty("lines")]
        public List<FeedbackLinePayload> Lines { get; set; } = new List<FeedbackLinePayload>();
    }

    /// <summary>The work that went into the invoice.</summary>
    /// <remarks>
    /// Counters, not a log of every edit.
    /// </remarks>
    public sealed class FeedbackSessionPayload
    {
        /// <summary>
        /// When the result arrived — the moment the session is counted from.
        /// </summary>
        [JsonProperty("resultReceivedAt")]
        public DateTime ResultReceivedAt { get; set; }

        /// <summary>
        /// The builder keeps this no earlier than resultReceivedAt and at most six days after it.
        /// </summary>
        [JsonProperty("savedAt")]
        public DateTime SavedAt { get; set; }

        /// <summary>
        /// Counted time rounded to seconds, held within 0 and one day. It can be far less than
        /// savedAt minus resultReceivedAt.
        /// </summary>
        [JsonProperty("activeSeconds")]
        public int ActiveSeconds { get; set; }

        /// <summary>
        /// Counts every line of the invoice, including lines absent from "lines", capped at 100000.
        /// </summary>
        [JsonProperty("lines")]
        public int Lines { get; set; }

        [JsonProperty("linesEdited")]
        public int LinesEdited { get; set; }

        [JsonProperty("linesDeleted")]
        public int LinesDeleted { get; set; }

        [JsonProperty("linesAdded")]
        public int LinesAdded { get; set; }

        [JsonProperty("manualSearches")]
        public int ManualSearches { get; set; }
    }

    /// <summary>
    /// One classified line. Crossed-out lines, hand-added lines and lines without a decision never
    /// become one.
    /// </summary>
    public sealed class FeedbackLinePayload
    {
        /// <summary>1-based position in the invoice behind <c>invoiceId</c>.</summary>
        [JsonProperty("lineNo")]
        public int LineNo { get; set; }

        [JsonProperty("printedName")]
        public string PrintedName { get; set; }

        [JsonProperty("supplierCode")]
        public string SupplierCode { get; set; }

        [JsonProperty("unit")]
        public string Unit { get; set; }

        [JsonProperty("chosen")]
        public FeedbackChosenPayload Chosen { get; set; }

        /// <summary>Up to three suggestions the plugin offered, best first.</summary>
        [JsonProperty("suggestions")]
        public List<FeedbackSuggestionPayload> Suggestions { get; set; } = new List<FeedbackSuggestionPayload>();

        /// <summary>One of the <see cref="MatchDecision"/> wire names.</summary>
        [JsonProperty("decision")]
        public string Decision { get; set; }

        /// <summary>1-based offer position of a picked line; null in every other case.</summary>
        [JsonProperty("pickedRank")]
        public int? PickedRank { get; set; }

        /// <summary>
        /// Held within 0 and 100000 by the builder.
        /// </summary>
        [JsonProperty("edits")]
        public int Edits { get; set; }

        /// <summary>
        /// Taken from the recorded choice, whatever channel finally placed the line.
        /// </summary>
        [JsonProperty("usedSearch")]
        public bool UsedSearch { get; set; }

        /// <summary>The dictionary entry this session was suggesting for the line, when there was one.</summary>
        /// <remarks>
        /// Reported for every line the session looked up — <c>null</c> means looked and no entry.
        /// </remarks>
        [JsonProperty("dictionaryHit", NullValueHandling = NullValueHandling.Ignore)]
        public FeedbackDictionaryHitPayload DictionaryHit { get; set; }
    }

    /// <summary>The alias-dictionary entry one line matched against.</summary>
    public sealed class FeedbackDictionaryHitPayload
    {
        [JsonProperty("productId")]
        public Guid ProductId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Held within 0 and 100.
        /// </summary>
        [JsonProperty("score")]
        public int Score { get; set; }
    }

    public sealed class FeedbackSuggestionPayload
    {
        [JsonProperty("productId")]
        public Guid ProductId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("score")]
        public int Score { get; set; }

        /// <summary>
        /// One of "memory", "code", "dictionary" or "text".
        /// </summary>
        [JsonProperty("source")]
        public string Source { get; set; }

        /// <summary>
        /// "ready" or "review", from the suggestion's Ready flag.
        /// </summary>
        [JsonProperty("kind")]
        public string Kind { get; set; }
    }

    public sealed class FeedbackChosenPayload
    {
        [JsonProperty("productId")]
        public Guid ProductId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>The chosen product's group.</summary>
        [JsonProperty("group")]
        public string Group { get; set; }

        /// <summary>
        /// The chosen product's main unit in the catalogue; empty when the catalogue does not find
        /// the product.
        /// </summary>
        [JsonProperty("unit")]
        public string Unit { get; set; }
    }
}
