using InvoiceAI.Domain;

namespace InvoiceAI.Application.Packaging
{
    /// <summary>
    /// Result of resolving what container an item was bought in — enough to turn a
    /// printed invoice quantity into stock in the product's base unit, together with
    /// the container it came from.
    /// </summary>
    public sealed class PackageResolution
    {
        public decimal Ratio { get; }
        public string UnitName { get; }
        public PackageSource Source { get; }

        /// <summary>The catalog container this resolution came from, when there was one.</summary>
        public System.Guid? ContainerId { get; }

        /// <summary>
        /// Display label for the resolved container. Falls back to
        /// <see cref="BaseUnitLabel(string)"/> when no label was given.
        /// </summary>
        public string ContainerLabel { get; }

        public PackageResolution(
            decimal ratio,
            string unitName,
            PackageSource source,
            System.Guid? containerId,
            string containerLabel = null)
        {
            // A zero or negative ratio is turned into 1, so multiplying quantities by Ratio never
            // zeroes or flips them.
            Ratio = ratio <= decimal.Zero ? decimal.One : ratio;
            UnitName = unitName;
            Source = source;
            ContainerId = containerId;
            // Without a container label, the base-unit label is shown; a null unit is formatted as
            // an empty name.
            ContainerLabel = containerLabel ?? BaseUnitLabel(unitName);
        }

        /// <summary>Ratio 1, no packaging applies to this item.</summary>
        public static PackageResolution NotApplicable(string unitName) =>
            new PackageResolution(
                ratio: decimal.One,
                unitName: unitName,
                source: PackageSource.None,
                containerId: null);

        /// <summary>Ratio 1, but nothing resolved it — item needs human review.</summary>
        public static PackageResolution Unresolved(string unitName) =>
            new PackageResolution(
                ratio: decimal.One,
                unitName: unitName,
                source: PackageSource.Unresolved,
                containerId: null);

        public static string BaseUnitLabel(string unitName) =>
            Localization.Strings.Format("Package_BaseUnitLabel", unitName ?? "");

        public static string FormatContainer(CatalogContainer container)
        {
            // A null container yields a null label, which the constructor then replaces with the
            // base-unit label.
            if (container == null)
                return null;

            return Localization.Strings.Format("Package_ContainerLabel", container.Name,
                container.Ratio.ToString("0.###"));
        }
    }
}
