using System;
using Newtonsoft.Json;

namespace InvoiceAI.Domain
{
    public sealed class ParsedLine
    {
        public int? SourceLineNumber { get; set; }
        public string Name { get; set; }
        public string SupplierCode { get; set; }
        public string Producer { get; set; }
        public decimal? Quantity { get; set; }
        public string Unit { get; set; }
        public bool CrossedOut { get; set; }
        /// <summary>
        /// The Source* fields hold the figures as read, copied after normalisation, so later edits
        /// can be compared with what was recognised.
        /// </summary>
        public decimal? SourceQuantity { get; set; }
        public string SourceUnit { get; set; }
        public decimal? SourceUnitPriceWithoutVat { get; set; }
        public decimal? SourceUnitPriceWithVat { get; set; }

        /// <summary>
        /// The Syrve container this item is probably bought in, when one was suggested.
        /// </summary>
        [JsonProperty("packageContainerId")]
        public Guid? PackageContainerId { get; set; }

        public PackageSource PackageSource { get; set; }

        /// <summary>
        /// True when the user explicitly picked this container.
        /// </summary>
        [JsonProperty("packageManuallyEdited")]
        public bool PackageManuallyEdited { get; set; }

        /// <summary>
        /// Display label for <see cref="PackageContainerId"/>'s container, when one was given.
        /// </summary>
        public string PackageContainerLabel { get; set; }

        // Old JSON field names are accepted so older payloads can still be loaded.
        [JsonProperty("unitPrice")]
        public decimal? UnitPrice { get; set; }

        [JsonProperty("total")]
        public decimal? Total { get; set; }
        public decimal? UnitPriceWithoutVat { get; set; }
        public decimal? UnitPriceWithVat { get; set; }
        public decimal? TotalWithoutVat { get; set; }
        public decimal? VatAmount { get; set; }
        public decimal? VatRate { get; set; }
        public decimal? TotalWithVat { get; set; }
        public decimal? LineDiscountWithoutVat { get; set; }
        public decimal? LineDiscountWithVat { get; set; }

        /// <summary>
        /// True when any of this line's VAT-breakdown fields was derived locally in
        /// <c>InvoiceResultMapper.NormalizeLine</c> rather than read from the invoice.
        /// Never serialized: purely client-side display state.
        /// </summary>
        [JsonIgnore]
        public bool VatBreakdownDerived { get; set; }

        [JsonProperty("storeId")]
        public Guid? StoreId { get; set; }

        [JsonProperty("storeName")]
        public string StoreName { get; set; }

        [JsonProperty("manuallySelected")]
        public bool ManuallySelected { get; set; }

        [JsonProperty("learnedMatch")]
        public bool LearnedMatch { get; set; }

        public Guid? MatchedProductId { get; set; }
        public string MatchedProductName { get; set; }

        /// <summary>
        /// The matched product's own Syrve group (its category). Null whenever there's
        /// no catalog match to copy it from.
        /// </summary>
        public string MatchedProductGroupName { get; set; }
        public int MatchScore { get; set; }
        public MatchKind Kind { get; set; }

        /// <summary>
        /// Whether this line is included in the batch sent to Syrve.
        /// </summary>
        [JsonIgnore]
        public bool SelectedForBatch { get; set; }

        public bool Confirmed { get; set; }

        /// <summary>
        /// A line with a match is ready when its match is Exact or Fuzzy. A Suspicious or unknown
        /// match needs Confirmed as well. A line without MatchedProductId is never ready.
        /// </summary>
        public bool IsReady => MatchedProductId.HasValue &&
            (Kind == MatchKind.Exact || Kind == MatchKind.Fuzzy || Confirmed);

        public string MatchCaption
        {
            get
            {
                // Manual and remembered matches take precedence over the match kind, so a
                // Suspicious line picked by hand still shows as manual.
                if (ManuallySelected)
                    return Localization.Strings.Get("Common_PickedManually");

                if (LearnedMatch)
                    return Localization.Strings.Get("Common_FromMemory");

                switch (Kind)
                {
                    case MatchKind.Exact:
                        return Localization.Strings.Get("Match_Exact");
                    case MatchKind.Fuzzy:
                        return Localization.Strings.Format("Match_FuzzyPercent", MatchScore);
                    case MatchKind.Suspicious:
                        return Localization.Strings.Format("Match_SuspiciousPercent", MatchScore);
                    default:
                        return Localization.Strings.Get("Common_NotFound");
                }
            }
        }

        public string PackageCaption
        {
            get
            {
                switch (PackageSource)
                {
                    case PackageSource.Learned:
                        return Localization.Strings.Get("Common_FromMemory");
                    case PackageSource.SyrveContainer:
                        return Localization.Strings.Get("Package_FromSyrve");
                    case PackageSource.NameGuess:
                        return Localization.Strings.Get("Package_FromName");
                    case PackageSource.Unresolved:
                        return Localization.Strings.Get("Common_PleaseReview");
                    default:
                        // PackageSource.None and any unknown value show no caption.
                        return "";
                }
            }
        }

        /// <summary>
        /// Multiplier from invoice quantity to base units. It defaults to 1, meaning no packaging.
        /// </summary>
        public decimal PackageRatio { get; set; } = 1;

        /// <summary>
        /// Set once this line has been included in a successful send to Syrve.
        /// </summary>
        public bool SentToSyrve { get; set; }

        /// <summary>
        /// Short price-change note for this line, or null when there is none.
        /// </summary>
        public string PriceChangeWarning { get; set; }
    }
}
