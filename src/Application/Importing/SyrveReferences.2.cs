/*
 * Id-and-name records for Syrve suppliers, stores and conceptions, each printing its name, plus a
 * container holding their lists. The container never exposes a null list and substitutes empty
 * ones, so callers can enumerate without checks. ResolveLineStore matches a parsed line's store
 * name against the stores and writes the matching id back onto the line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Importing
{
    public sealed class SyrveSupplier
    {
        public Guid Id { get; }

        public string Name { get; }

        public SyrveSupplier(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public sealed class SyrveStore
    {
        public Guid Id { get; }

        public string Name { get; }

        public SyrveStore(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public sealed class SyrveConception
    {
        public Guid Id { get; }

        public string Name { get; }

        public SyrveConception(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public sealed class SyrveReferences
    {
        public IReadOnlyList<SyrveSupplier> Suppliers { get; }

        public IReadOnlyList<SyrveStore> Stores { get; }

        public IReadOnlyList<SyrveConception> Conceptions { get; }

        public SyrveReferences(
            IReadOnlyList<SyrveSupplier> suppliers,
            IReadOnlyList<SyrveStore> stores,
            IReadOnlyList<SyrveConception> conceptions = null)
        {
            Suppliers = suppliers ?? new List<SyrveSupplier>();
            Stores = stores ?? new List<SyrveStore>();
            Conceptions = conceptions ?? new List<SyrveConception>();
        }

        /// <summary>
        /// Matching ignores case, and the first equal name wins, so duplicate store names resolve
        /// to the earlier store. With no match, both StoreId and StoreName are cleared, so a line
        /// never keeps a store name without an id. On a match, the line keeps its own spelling of
        /// the name.
        /// </summary>
        public void ResolveLineStore(ParsedLine line)
        {
            SyrveStore store = Stores.FirstOrDefault(
                item => string.Equals(item.Name, line.StoreName, StringComparison.OrdinalIgnoreCase));
            line.StoreId = store?.Id;
            if (store == null) line.StoreName = null;
        }
    }
}
