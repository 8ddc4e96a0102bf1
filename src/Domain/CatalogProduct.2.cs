using System;
using System.Collections.Generic;

namespace InvoiceAI.Domain
{
    /// <summary>
    /// A product from the Syrve catalog that invoice lines are matched against.
    /// </summary>
    public sealed class CatalogProduct
    {
        /// <summary>
        /// Id is the key line matches point at through MatchedProductId; Name is what is shown for
        /// the match.
        /// </summary>
        public Guid Id { get; }
        public string Name { get; }

        /// <summary>
        /// The product's base unit (e.g. "кг", "шт"). May be null.
        /// </summary>
        public string MainUnitName { get; }

        /// <summary>
        /// The container the product uses by default, when it has one.
        /// </summary>
        public Guid? DefaultContainerId { get; }

        /// <summary>
        /// Every container this product can be sold in. Never null; empty when none were given.
        /// </summary>
        public IReadOnlyList<CatalogContainer> Containers { get; }

        /// <summary>
        /// Syrve group (category) name this product sits under. May be null.
        /// </summary>
        public string GroupName { get; }

        /// <summary>
        /// Short form for a product with no unit, no default container, no containers and no group;
        /// Containers still comes out empty, not null.
        /// </summary>
        public CatalogProduct(Guid id, string name) : this(id, name, null, null, null) { }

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
            // Normalised here so callers can enumerate Containers without a null check.
            Containers = containers ?? Array.Empty<CatalogContainer>();
            GroupName = groupName;
        }
    }
}
