using System;
using System.Linq;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Learning;
using InvoiceAI.Localization;

namespace InvoiceAI.Application.Packaging
{
    /// <summary>
    /// How much of the product's own unit one invoice unit is worth.
    ///
    /// A line is <i>18 штуки по 2 л</i>. The product is kept in litres, so the
    /// line quantity has to become 36 before it is stored — stock, the cost
    /// recipe and every report read the <see cref="Domain.ParsedLine.Quantity"/>,
    /// and a missing conversion is the wrong stocktake by a factor of two.
    ///
    /// The order is the point of the class:
    /// 1. the same unit family converts by an exact constant (1 000 гр is 1 кг);
    /// 2. what this operator learned for this product from their own fix;
    /// 3. a container Syrve already knows for the product;
    /// 4. a weight or volume written into the product's name;
    /// 5. nothing — the line goes to the operator as-is.
    /// </summary>
    public static class PackageResolver
    {
        /// <summary>
        /// Resolves one line against the product the matcher picked.
        ///
        /// <paramref name="learning"/> may be null: nothing learned yet.
        /// </summary>
        public static PackageResolution Resolve(ParsedLine line, CatalogProduct product, InvoiceLearningStore learning)
        {
            // Both arguments are required; learning is the only one allowed to be null.
            if (line == null)
                throw new ArgumentNullException(nameof(line));
            if (product == null)
                throw new ArgumentNullException(nameof(product));

            // Apply overwrites Unit with the product's unit, so the invoice's unit is read from
            // SourceUnit first; a line resolved twice still starts from what the supplier wrote.
            var sourceUnit = line.SourceUnit ?? line.Unit;
            // A null or blank unit normalizes to Unknown, so it never counts as a family match.
            var catalogFamily = UnitFamilies.Normalize(product.MainUnitName);
            var sourceFamily = UnitFamilies.Normalize(sourceUnit);

            // Same family in a different scale is a constant, not a guess:
            // 1 000 гр is exactly 1 кг. This wins over a learned ratio.
            if (catalogFamily != UnitFamily.Unknown && catalogFamily == sourceFamily)
                return SameFamily(product, sourceUnit);

            // Neither unit is a weight or a volume and both spell the same text,
            // case and surrounding spaces aside: nothing was packed here.
            if (catalogFamily == UnitFamily.Unknown && UnitTextsMatch(product.MainUnitName, sourceUnit))
                return PackageResolution.NotApplicable(product.MainUnitName ?? sourceUnit);

            // A remembered answer beats both the catalog's containers and the
            // name parser.
            var learned = learning?.FindPackage(product.Id);
            if (learned != null)
            {
                // The learned container may no longer be among the product's containers; the label
                // then falls back to the approximate ratio text.
                var container = product.Containers.FirstOrDefault(c => c.Id == learned.ContainerId);
                var label = container != null
                    ? PackageResolution.FormatContainer(container)
                    : Strings.Format("Package_ApproxLabel",
                        learned.Ratio.ToString("0.###"),
                        learned.UnitName ?? product.MainUnitName);
                // The learned ratio is used even when the container is found, not the container's
                // own ratio.
                return new PackageResolution(
                    learned.Ratio,
                    learned.UnitName ?? product.MainUnitName,
                    PackageSource.Learned,
                    learned.ContainerId,
                    label);
            }

            // The product's default container in Syrve, or its only one.
            var preferred = product.Containers.FirstOrDefault(c => c.Id == product.DefaultContainerId)
                          ?? (product.Containers.Count == 1 ? product.Containers[0] : null);
            // A default id that is not among the containers, with two or more of them, leaves no
            // preferred container.
            if (preferred != null)
            {
                return new PackageResolution(
                    preferred.Ratio,
                    product.MainUnitName,
                    PackageSource.SyrveContainer,
                    preferred.Id,
                    PackageResolution.FormatContainer(preferred));
            }

            // No container and the product is neither a weight nor a volume: a
            // weight or volume in the source cannot be turned into it, and any
            // other unit is taken as it is.
            if (catalogFamily == UnitFamily.Unknown)
            {
                // Unresolved asks the operator; NotApplicable stores the line unconverted.
                if (sourceFamily != UnitFamily.Unknown)
                    return PackageResolution.Unresolved(product.MainUnitName ?? sourceUnit);
                return PackageResolution.NotApplicable(product.MainUnitName ?? sourceUnit);
            }

            // The product is a weight or a volume and the source unit is not of
            // its family: the size in the name is the last guess left.
            return TryGuessFromName(line, product, out var guess)
                ? guess
                : PackageResolution.Unresolved(product.MainUnitName ?? sourceUnit);
        }

        static PackageResolution SameFamily(CatalogProduct product, string sourceUnit)
        {
            // Source scale over product scale: «гр» into «кг» is 0.001/1 = 0.001, so 1 000 гр
            // becomes 1 кг; «кг» into «гр» is 1/0.001 = 1 000.
            var ratio = UnitFamilies.CanonicalScale(sourceUnit) / UnitFamilies.CanonicalScale(product.MainUnitName);
            // Spellings of one unit, such as «кг» and «kg», give exactly 1: nothing to convert.
            if (ratio == 1m)
                return PackageResolution.NotApplicable(product.MainUnitName ?? sourceUnit);

            var label = Strings.Format("Package_UnitConversionLabel", sourceUnit, ratio.ToString("0.###"), product.MainUnitName);
            return new PackageResolution(ratio, product.MainUnitName, PackageSource.UnitConversion, null, label);
        }

        static bool UnitTextsMatch(string left, string right)
        {
            // Null counts as empty, so two missing units match each other.
            return string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// «Молоко 9%, пак 1л» in a litre product is 1; 500 мл in it is 0.5.
        /// The last size tag in the name counts, and only when it belongs to
        /// the product's own unit family.
        /// </summary>
        public static bool TryGuessFromName(ParsedLine line, CatalogProduct product, out PackageResolution resolution)
        {
            resolution = null;
            if (line == null || product == null)
                return false;

            var catalogFamily = UnitFamilies.Normalize(product.MainUnitName);
            // A parsed size is always a weight or a volume, so a product of Unknown family never
            // gets a name guess.
            if (!PackageSizeNameParser.TryParse(line.Name, out var size, out var family) || family != catalogFamily)
                return false;

            var catalogScale = UnitFamilies.CanonicalScale(product.MainUnitName);
            // The size is already in kilograms or litres. «500 мл» is 0.5, which stays 0.5 for a
            // litre product and becomes 500 for a millilitre one.
            var ratio = catalogScale > 0 ? size / catalogScale : size;
            var label = Strings.Format("Package_ApproxLabel", ratio.ToString("0.###"), product.MainUnitName);
            resolution = new PackageResolution(ratio, product.MainUnitName, PackageSource.NameGuess, null, label);
            return true;
        }

        /// <summary>
        /// Whether the line's ratio disagrees with the size written in the
        /// product's name:
        ///  - a line without a package, counted in whole units, whose name says
        ///    one unit holds a different amount;
        ///  - a Syrve container more than three times larger or smaller than
        ///    the name's size.
        /// A learned ratio is never called suspicious.
        /// </summary>
        public static bool IsSuspiciousPackageRatio(ParsedLine line, CatalogProduct product)
        {
            if (line == null || product == null)
                return false;
            if (!TryGuessFromName(line, product, out var guess))
                return false;

            // Without a package a fractional source quantity is already an
            // amount of the product's own unit, not a count of packs.
            if (line.PackageSource == PackageSource.NotApplicable)
            {
                // A missing source quantity is never suspicious either.
                if (!line.SourceQuantity.HasValue ||
                    line.SourceQuantity.Value != decimal.Truncate(line.SourceQuantity.Value))
                    return false;
                // A 5% tolerance: a whole count named «500 мл» (ratio 0.5) is suspicious, one
                // named «0.97 л» is not.
                return Math.Abs(guess.Ratio - 1m) > 0.05m;
            }
            if (line.PackageSource == PackageSource.SyrveContainer)
            {
                // Both ratios are then positive, so the division below never divides by zero.
                if (line.PackageRatio <= 0)
                    return false;
                var larger = Math.Max(line.PackageRatio, guess.Ratio);
                var smaller = Math.Min(line.PackageRatio, guess.Ratio);
                // A container of 12 against a name saying 1 is 12 times larger, so suspicious; 2
                // against 1 is not.
                return larger / smaller > 3m;
            }
            // Learned, unit-conversion, name-guess and unresolved lines are never flagged.
            return false;
        }

        /// <summary>
        /// The notice that the line's container disagrees with the size in the
        /// product's name, prefixed by the line's number in the source document
        /// when it has one.
        /// </summary>
        public static string BuildMismatchNotice(ParsedLine line, PackageResolution guess)
        {
            return LinePrefix(line) + Strings.Format("Package_MismatchNotice", guess.ContainerLabel);
        }

        /// <summary>
        /// Writes the resolution into the line, converting the quantity and both
        /// unit prices from the source unit into the product's unit.
        /// </summary>
        public static void Apply(ParsedLine line, PackageResolution resolution)
        {
            if (line == null)
                throw new ArgumentNullException(nameof(line));
            if (resolution == null)
                throw new ArgumentNullException(nameof(resolution));

            // The resolution is copied whole, so a later Resolve and Apply replace every package
            // field.
            line.PackageRatio = resolution.Ratio;
            line.PackageContainerId = resolution.ContainerId;
            line.PackageSource = resolution.Source;
            line.PackageContainerLabel = resolution.ContainerLabel;
            // The invoice's own unit survives in SourceUnit.
            line.Unit = resolution.UnitName;

            // 18 packs at a ratio of 2 become 36 л. Without a source quantity, Quantity keeps its
            // value. Quantity is not rounded.
            if (line.SourceQuantity.HasValue)
                line.Quantity = line.SourceQuantity.Value * resolution.Ratio;

            // Prices go the other way: 90.00 per 2 л pack is 45.00 per л, rounded to two decimals
            // with halves away from zero.
            if (line.SourceUnitPriceWithoutVat.HasValue)
                line.UnitPriceWithoutVat = decimal.Round(
                    line.SourceUnitPriceWithoutVat.Value / resolution.Ratio, 2, MidpointRounding.AwayFromZero);
            if (line.SourceUnitPriceWithVat.HasValue)
                line.UnitPriceWithVat = decimal.Round(
                    line.SourceUnitPriceWithVat.Value / resolution.Ratio, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The notice that the line's package needs the operator's review.
        /// </summary>
        public static string BuildReviewNotice(ParsedLine line)
        {
            return LinePrefix(line) + Strings.Get("Package_ReviewNotice");
        }

        internal static string LinePrefix(ParsedLine line)
        {
            return line != null && line.SourceLineNumber.HasValue
                ? Strings.Format("Common_LineNumberPrefix", line.SourceLineNumber.Value)
                : Strings.Get("Common_ItemPrefix");
        }
    }
}
