/*
 * Read-only records of catalogue products and their packing containers. A product carries its main
 * unit, an optional default container and a list of containers, each of which says how many
 * product units it holds.
 */
using System;
using System.Collections.Generic;

namespace InvoiceAI.Domain
{
    public sealed class CatalogProduct
    {
        public Guid Id { get; }
        public string Name { get; }

        public string MainUnitName { get; }
        public Guid? DefaultContainerId { get; }

        // Packing rules configured for the product.
        public IReadOnlyList<CatalogContainer> Containers { get; }

        // Product group the catalogue files it under. Null when unknown.
        public string GroupName { get; }

        /// <summary>
        /// Builds a product with only an id and a name; the unit, default container and group stay
        /// null, and Containers becomes an empty list.
        /// </summary>
        public CatalogProduct(Guid id, string name)
            : this(id, name, null, null, null)
        {
        }

        public CatalogProduct(
            Guid id,
            string name,
            string mainUnitName,
            Guid? defaultContainerId,
            IReadOnlyList<CatalogContainer> containers,
            string groupName = null)
        {
            Id = id;
            Name = name;
            MainUnitName = mainUnitName;
            DefaultContainerId = defaultContainerId;
            // A null list is replaced by an empty array, so callers can enumerate Containers
            // without checking for null.
            Containers = containers ?? Array.Empty<CatalogContainer>();
            GroupName = groupName;
        }
    }

    public sealed class CatalogContainer
    {
        public Guid Id { get; }
        public string Name { get; }

        // How many of this product's own units are in one container.
        public decimal Ratio { get; }

        /// <summary>
        /// Stores the values as given. For example, with a ratio of 6, a quantity of 3 containers
        /// stands for 18 of the product's units.
        /// </summary>
        public CatalogContainer(Guid id, string name, decimal ratio)
        {
            Id = id;
            Name = name;
            Ratio = ratio;
        }
    }
}
