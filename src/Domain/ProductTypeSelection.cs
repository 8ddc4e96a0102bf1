using System;
using System.Collections.Generic;
using System.Linq;

namespace InvoiceAI.Domain
{
    // What a plan may match. A selection that holds none of the known types
    // is read as Goods.
    public static class ProductTypeSelection
    {
        /// <summary>
        /// This is the same value Normalize falls back to.
        /// </summary>
        public const CatalogProductTypes Default = CatalogProductTypes.Goods;

        public static IReadOnlyList<CatalogProductTypes> Selectable { get; } =
            Enum.GetValues(typeof(CatalogProductTypes)).Cast<CatalogProductTypes>()
                .Where(type => type != CatalogProductTypes.None).ToArray();

        /// <summary>
        /// The union of every declared type, used to strip unknown bits.
        /// </summary>
        private static readonly CatalogProductTypes AllSelectable = Selectable
            .Aggregate(default(CatalogProductTypes), (all, type) => all | type);

        /// <summary>
        /// Bits outside the declared types are dropped. If nothing is left, the result is Goods, so
        /// a selection holding only unknown bits becomes Goods.
        /// </summary>
        public static CatalogProductTypes Normalize(CatalogProductTypes selection)
        {
            var types = selection & AllSelectable;
            return types == default(CatalogProductTypes) ? CatalogProductTypes.Goods : types;
        }

        // The single types a selection is made up of.
        public static IReadOnlyList<CatalogProductTypes> Members(CatalogProductTypes selection)
        {
            return Selectable
                .Where(type => selection.HasFlag(type))
                .ToArray();
        }
    }
}
