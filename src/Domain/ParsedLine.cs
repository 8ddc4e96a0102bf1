using System;
using System.Collections.Generic;
using InvoiceAI.Localization;
using Newtonsoft.Json;

namespace InvoiceAI.Domain
{
    /// <summary>
    /// One recognised line, with its match, package, amounts and what the operator did to it.
    /// Members without a JSON name use their property name, and JsonIgnore members are not written.
    /// </summary>
    public sealed class ParsedLine
    {
        public int? SourceLineNumber { get; set; }
        public string Name { get; set; }

        // The supplier's own code for the item and the producer printed with
        // it.
        public string SupplierCode { get; set; }
        public string Producer { get; set; }

        public decimal? Quantity { get; set; }
        public string Unit { get; set; }
        public bool CrossedOut { get; set; }

        // The quantity, unit and unit prices exactly as the supplier printed
        // them; the working figures may be rewritten while the line is set up.
        public decimal? SourceQuantity { get; set; }
        public string SourceUnit { get; set; }
        public decimal? SourceUnitPriceWithoutVat { get; set; }
        public decimal? SourceUnitPriceWithVat { get; set; }

        // The container the quantity is counted in, when there is one.
        [JsonProperty("packageContainerId")]
        public Guid? PackageContainerId { get; set; }

        /// <summary>
        /// This drives PackageCaption. A value not listed there shows an empty caption.
        /// </summary>
        public PackageSource PackageSource { get; set; }

        // The operator set the package by hand.
        [JsonProperty("packageManuallyEdited")]
        public bool PackageManuallyEdited { get; set; }

        // The operator set the amounts by hand.
        [JsonProperty("amountsManuallyEdited")]
        public bool AmountsManuallyEdited { get; set; }

        // The name of the package container, for display.
        public string PackageContainerLabel { get; set; }
        [JsonProperty("unitPrice")]
        public decimal? UnitPrice { get; set; }
        [JsonProperty("total")]
        public decimal? Total { get; set; }

        // VAT split shown in the table.
        public decimal? UnitPriceWithoutVat { get; set; }
        public decimal? UnitPriceWithVat { get; set; }
        public decimal? TotalWithoutVat { get; set; }
        public decimal? VatAmount { get; set; }

        // The tax rate of the line.
        public decimal? VatRate { get; set; }

        public decimal? TotalWithVat { get; set; }

        // Discount on the line, without and with VAT.
        public decimal? LineDiscountWithoutVat { get; set; }
        public decimal? LineDiscountWithVat { get; set; }

        // True when the VAT breakdown was worked out rather than read off the
        // line.
        [JsonIgnore]
        public bool VatBreakdownDerived { get; set; }

        // The warehouse the line arrives at, when one is named.
        [JsonProperty("storeId")]
        public Guid? StoreId { get; set; }
        [JsonProperty("storeName")]
        public string StoreName { get; set; }

        // The operator set this by hand, overriding whatever the row said.
        [JsonProperty("manuallySelected")]
        public bool ManuallySelected { get; set; }

        // The product was found through the operator's memory (names it had
        // accepted before), not the catalogue search.
        [JsonProperty("learnedMatch")]
        public bool LearnedMatch { get; set; }

        // The shared dictionary's answer for this line, if any.
        [JsonProperty("dictionaryHit", NullValueHandling = NullValueHandling.Ignore)]
        public AliasHit DictionaryHit { get; set; }

        // How the operator settled this line.
        [JsonProperty("operatorChoice")]
        public OperatorChoice OperatorChoice { get; set; }

        [JsonProperty("edits")]
        public int Edits { get; set; }

        // The line was entered by the operator and has no recorded row.
        [JsonProperty("addedByOperator")]
        public bool AddedByOperator { get; set; }

        // Number of the delivery note line a correction belongs to.
        [JsonProperty("feedbackLineNo")]
        public int FeedbackLineNo { get; set; }

        /// <summary>
        /// Null means there is no product, and IsReady is then false whatever else is set.
        /// </summary>
        public Guid? MatchedProductId { get; set; }
        public string MatchedProductName { get; set; }
        public string MatchedProductGroupName { get; set; }
        public int MatchScore { get; set; }
        public MatchKind Kind { get; set; }

        /// <summary>
        /// An Exact, Fuzzy or Auto match with a product is ready on its own. A Suspicious or unfound kind
        /// needs Confirmed as well.
        /// </summary>
        public bool IsReady
        {
            get
            {
                return MatchedProductId != null &&
                       (Kind == MatchKind.Exact || Kind == MatchKind.Fuzzy || Kind == MatchKind.Auto || Confirmed);
            }
        }

        // How the line was matched, as shown to the operator.
        public string MatchCaption
        {
            get
            {
                // The order decides the caption: a manual pick wins over memory, and memory wins
                // over the match kind.
                if (ManuallySelected)
                {
                    return Strings.Get("Common_PickedManually");
                }

                if (LearnedMatch)
                {
                    return Strings.Get("Common_FromMemory");
                }

                switch (Kind)
                {
                    case MatchKind.Exact:
                        return Strings.Get("Match_Exact");
                    case MatchKind.Fuzzy:
                    case MatchKind.Auto:
                        // MatchScore is passed as the format argument as it stands; no range is
                        // checked here.
                        return Strings.Format("Match_FuzzyPercent", MatchScore);
                    case MatchKind.Suspicious:
                        return Strings.Format("Match_SuspiciousPercent", MatchScore);
                    default:
                        // Any other kind, including the default, shows as not found.
                        return Strings.Get("Common_NotFound");
                }
            }
        }

        // Where the package came from, as shown to the operator.
        public string PackageCaption
        {
            get
            {
                switch (PackageSource)
                {
                    case PackageSource.Learned: return Strings.Get("Common_FromMemory");
                    case PackageSource.SyrveContainer: return Strings.Get("Package_FromSyrve");
                    case PackageSource.NameGuess: return Strings.Get("Package_FromName");
                    case PackageSource.UnitConversion: return Strings.Get("Package_FromUnits");
                    case PackageSource.Unresolved: return Strings.Get("Common_PleaseReview");
                    // A source not listed here shows no caption.
                    default: return "";
                }
            }
        }

        /// <summary>
        /// Starts at 1 for a line whose package was never set.
        /// </summary>
        public decimal PackageRatio { get; set; } = 1m;

        // The quantity and unit as the supplier printed them, for display.
        [JsonIgnore]
        public string PrintedQuantity
        {
            get
            {
                if (!SourceQuantity.HasValue)
                {
                    return "";
                }
                // Shows at most three decimals and no trailing zeros, with the current culture's
                // separator. For example, 2.500 shows as 2.5 and 1.23456 as 1.235.
                string text = SourceQuantity.Value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
                // The unit is trimmed, and a blank unit leaves the number alone, as in "2.5 kg".
                return string.IsNullOrWhiteSpace(SourceUnit) ? text : text + " " + SourceUnit.Trim();
            }
        }

        // Other products offered for this line, for choosing without opening
        // Syrve Client.
        [JsonProperty("suggestions")]
        public List<MatchSuggestion> Suggestions { get; set; } = new List<MatchSuggestion>();

        /// <summary>
        /// This is not serialized, so a reloaded line starts unselected.
        /// </summary>
        [JsonIgnore]
        public bool SelectedForBatch { get; set; }
        /// <summary>
        /// Confirmed makes a line with any match kind ready, provided a product is set.
        /// </summary>
        public bool Confirmed { get; set; }

        // Set once the line has been sent to Syrve.
        public bool SentToSyrve { get; set; }

        // Set when the saved purchase price no longer matches the price on the
        // invoice.
        public string PriceChangeWarning { get; set; }
    }
}
