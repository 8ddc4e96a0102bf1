using System;
using InvoiceAI.Domain;
using InvoiceAI.Localization;

namespace InvoiceAI.Application.Packaging
{
    /// <summary>
    /// Решение, как заносить строку в RKeeper: в основной единице или пакетом.
    ///
    /// <para>
    /// <see cref="Ratio"/> — в сколько основных единиц приходится одна упаковка
    /// из <see cref="ContainerId"/>; 1 означает, что пакет НЕ применяется и строка
    /// уходит как есть.
    /// </para>
    /// </summary>
    public sealed class PackageResolution
    {
        public PackageResolution(decimal ratio, string unitName, PackageSource source, Guid? containerId, string containerLabel = null)
        {
            // A ratio of zero or below becomes 1, which means the package is not applied.
            Ratio = ratio <= 0 ? 1m : ratio;
            UnitName = unitName;
            Source = source;
            ContainerId = containerId;
            // Without a label of its own, the base unit's label is shown.
            ContainerLabel = containerLabel ?? BaseUnitLabel(unitName);
        }

        public decimal Ratio { get; }

        public string UnitName { get; }

        public PackageSource Source { get; }

        public Guid? ContainerId { get; }

        /// <summary>«746г» или «1л» — как пакет показывается оператору.</summary>
        public string ContainerLabel { get; }

        /// <summary>Пакет не применяется: единица одна.</summary>
        public static PackageResolution NotApplicable(string unitName)
        {
            return new PackageResolution(1m, unitName, PackageSource.None, null);
        }

        /// <summary>Единица есть, а пакета нет и оператор не выбрал — решит окно подтверждения.</summary>
        public static PackageResolution Unresolved(string unitName)
        {
            // This has the same ratio as NotApplicable; only Source tells the two apart.
            return new PackageResolution(1m, unitName, PackageSource.Unresolved, null);
        }

        /// <summary>Подпись основной единицы.</summary>
        public static string BaseUnitLabel(string unitName)
        {
            return Strings.Format("Package_BaseUnitLabel", unitName ?? "");
        }

        /// <summary>Так пакет показывается в списке выбора.</summary>
        public static string FormatContainer(CatalogContainer container)
        {
            // A null container gives null. The ratio shows up to three decimals: 0.746 stays
            // 0.746, and 1.0 shows as 1.
            return container == null ? null : Strings.Format("Package_ContainerLabel", container.Name, container.Ratio.ToString("0.###"));
        }
    }
}
