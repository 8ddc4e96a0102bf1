/*
 * Works out how many catalog units one invoice unit holds and rewrites the line's quantity and
 * prices with that factor. Resolve compares unit families first, then tries a learned pairing, a
 * Syrve container and a size parsed from the name, and returns a PackageResolution that Apply
 * writes back. IsSuspiciousPackageRatio reuses the name guess to question a ratio already applied,
 * and the notice builders put a line prefix before their messages.
 */
using System;
using System.Linq;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Learning;
using InvoiceAI.Localization;

namespace InvoiceAI.Application.Packaging
{
    // Чистая бизнес-логика определения тары позиции (без UI).
    public static class PackageResolver
    {
        // Определяет тару позиции по каталогу товара и переменным обучения.
        // Приоритет: обученная пара → тара Syrve (по умолчанию, либо единственная) →
        // грубая догадка по размеру в наименовании → нет данных (ручной ввод).
        public static PackageResolution Resolve(ParsedLine line, CatalogProduct product, InvoiceLearningStore learning)
        {
            if (line == null) throw new ArgumentNullException(nameof(line));
            if (product == null) throw new ArgumentNullException(nameof(product));

            // Prefers the unit as read from the invoice. Once Apply has overwritten Unit, a line
            // without SourceUnit is compared using the resolved unit instead.
            string sourceUnit = line.SourceUnit ?? line.Unit;
            var catalogFamily = UnitFamilies.Normalize(product.MainUnitName);
            var sourceFamily = UnitFamilies.Normalize(sourceUnit);

            // Единица накладной из того же измерения, что и единица каталога, — тара не нужна.
            if (catalogFamily != UnitFamily.Unknown && catalogFamily == sourceFamily)
            {
                return PackageResolution.NotApplicable(product.MainUnitName ?? sourceUnit);
            }

            // Измерение каталога неизвестно: сравниваем единицы дословно.
            if (catalogFamily == UnitFamily.Unknown && UnitTextsMatch(product.MainUnitName, sourceUnit))
            {
                return PackageResolution.NotApplicable(product.MainUnitName ?? sourceUnit);
            }

            // A learned pairing wins even if its container is no longer in the catalog; in that
            // case the label falls back to the approximate-label text.
            var learned = learning?.FindPackage(product.Id);
            if (learned != null)
            {
                var learnedContainer = product.Containers.FirstOrDefault(c => c.Id == learned.ContainerId);
                string learnedLabel = learnedContainer != null
                    ? PackageResolution.FormatContainer(learnedContainer)
                    : Strings.Format("Package_ApproxLabel", learned.Ratio.ToString("0.###"), learned.UnitName ?? product.MainUnitName);
                return new PackageResolution(learned.Ratio, learned.UnitName ?? product.MainUnitName, PackageSource.Learned,
                    learned.ContainerId, learnedLabel);
            }

            // Takes the marked default container, or else the only container when exactly one
            // exists; several containers without a default give no choice here.
            var defaultContainer = product.Containers.FirstOrDefault(c => c.Id == product.DefaultContainerId)
                                   ?? (product.Containers.Count == 1 ? product.Containers[0] : null);
            if (defaultContainer != null)
            {
                return new PackageResolution(defaultContainer.Ratio, product.MainUnitName,
                    PackageSource.SyrveContainer, defaultContainer.Id, PackageResolution.FormatContainer(defaultContainer));
            }

            // Without a known catalog dimension a name guess could never match, since the parser
            // yields only weight or volume, so the line is treated as needing no package.
            if (catalogFamily == UnitFamily.Unknown)
            {
                return PackageResolution.NotApplicable(product.MainUnitName ?? sourceUnit);
            }
            if (TryGuessFromName(line, product, out var guess))
            {
                return guess;
            }
            return PackageResolution.Unresolved(product.MainUnitName ?? sourceUnit);
        }

        // Расходится ли размер в наименовании с уже применённой тарой строки.
        public static bool IsSuspiciousPackageRatio(ParsedLine line, CatalogProduct product)
        {
            if (line == null || product == null) return false;
            // Without a parsable size that matches the catalog dimension there is nothing to
            // compare, so nothing is flagged.
            if (!TryGuessFromName(line, product, out var guess)) return false;

            if (line.PackageSource == PackageSource.NameGuess)
            {
                // For a name-guessed ratio, a whole-number source quantity is flagged when the
                // guess is not about 1. For example, 3 of "0.5кг" against a kg catalog gives ratio
                // 0.5 and is flagged.
                bool plainCount = line.SourceQuantity.HasValue && line.SourceQuantity.Value == decimal.Truncate(line.SourceQuantity.Value);
                return plainCount && Math.Abs(guess.Ratio - 1m) > 0.05m;
            }

            if (line.PackageSource == PackageSource.SyrveContainer)
            {
                // A container ratio is questioned only when it and the name guess differ more than
                // threefold: container 1 against guess 5 gives 5 > 3 and is flagged, while 2
                // against 1.5 is not. A non-positive ratio is skipped to keep the division
                // defined.
                if (line.PackageRatio <= 0m) return false;
                decimal larger = Math.Max(line.PackageRatio, guess.Ratio);
                decimal smaller = Math.Min(line.PackageRatio, guess.Ratio);
                return larger / smaller > PackageSizeCorrectionThreshold;
            }
            return false;
        }

        public static string BuildMismatchNotice(ParsedLine line, PackageResolution guess)
        {
            return LinePrefix(line) + Strings.Format("Package_MismatchNotice", guess.ContainerLabel);
        }

        // Записывает в строку счета разрешённую тару и пересчитывает количество и цены
        // от исходных значений накладной.
        public static void Apply(ParsedLine line, PackageResolution resolution)
        {
            if (line == null) throw new ArgumentNullException(nameof(line));
            if (resolution == null) throw new ArgumentNullException(nameof(resolution));

            // Each recalculation starts from the Source values, so applying again, or with another
            // resolution, never compounds the factor.
            line.PackageRatio = resolution.Ratio;
            line.PackageContainerId = resolution.ContainerId;
            line.PackageSource = resolution.Source;
            line.PackageContainerLabel = resolution.ContainerLabel;
            line.Unit = resolution.UnitName;

            // Quantity scales up by the ratio and prices scale down. For example, 2 boxes of 6 at
            // 100.00 become 12 units at 16.67, which is 100/6 rounded away from zero to 2 places.
            // The ratio must be non-zero whenever a source price is present.
            if (line.SourceQuantity.HasValue)
                line.Quantity = line.SourceQuantity.Value * resolution.Ratio;
            if (line.SourceUnitPriceWithoutVat.HasValue)
                line.UnitPriceWithoutVat = decimal.Round(line.SourceUnitPriceWithoutVat.Value / resolution.Ratio, 2, MidpointRounding.AwayFromZero);
            if (line.SourceUnitPriceWithVat.HasValue)
                line.UnitPriceWithVat = decimal.Round(line.SourceUnitPriceWithVat.Value / resolution.Ratio, 2, MidpointRounding.AwayFromZero);
        }

        public static string BuildReviewNotice(ParsedLine line)
        {
            return LinePrefix(line) + Strings.Get("Package_ReviewNotice");
        }

        /// <summary>
        /// Null counts as empty, so two missing units match.
        /// </summary>
        private static bool UnitTextsMatch(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the invoice line number when it is known, otherwise a generic item prefix; a null
        /// line also gets the generic prefix.
        /// </summary>
        internal static string LinePrefix(ParsedLine line)
        {
            return line?.SourceLineNumber is int n
                ? Strings.Format("Common_LineNumberPrefix", n)
                : Strings.Get("Common_ItemPrefix");
        }

        /// <summary>
        /// Size factor beyond which a Syrve container ratio and the name guess are treated as
        /// disagreeing.
        /// </summary>
        private const decimal PackageSizeCorrectionThreshold = 3m;

        // Догадка по размеру в наименовании: размер переводится в каноническую шкалу
        // (вес — кг, объем — л) и делится на шкалу единицы каталога.
        public static bool TryGuessFromName(ParsedLine line, CatalogProduct product, out PackageResolution resolution)
        {
            resolution = null;
            if (line == null || product == null) return false;

            var family = UnitFamilies.Normalize(product.MainUnitName);
            if (!PackageSizeNameParser.TryParse(line.Name, out decimal canonicalSize, out var nameFamily)
                || nameFamily != family)
            {
                return false;
            }

            decimal scale = UnitFamilies.CanonicalScale(product.MainUnitName);
            // Converts the canonical size to catalog units: "500мл" with catalog unit "мл" gives
            // 0.5 / 0.001 = 500, and with "л" it gives 0.5.
            decimal ratio = scale > 0m ? canonicalSize / scale : canonicalSize;
            string label = Strings.Format("Package_ApproxLabel", ratio.ToString("0.###"), product.MainUnitName);
            resolution = new PackageResolution(ratio, product.MainUnitName, PackageSource.NameGuess, null, label);
            return true;
        }
    }
}
