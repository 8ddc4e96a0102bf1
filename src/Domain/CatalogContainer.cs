using System;

namespace InvoiceAI.Domain
{
    /// <summary>
    /// One container a product can be sold in, and its ratio against that product's own
    /// base unit — e.g. a 25kg sack of flour is 25, a carton of 12 bottles is 12.
    /// </summary>
    public sealed class CatalogContainer
    {
        public Guid Id { get; }
        public string Name { get; }
        /// <summary>
        /// How many base units one container holds, e.g. a sack of 25 kg gives 25. Not checked
        /// here, so zero or negative values can arrive.
        /// </summary>
        public decimal Ratio { get; }

        public CatalogContainer(Guid id, string name, decimal ratio)
        {
            Id = id;
            Name = name;
            Ratio = ratio;
        }
    }
}
