/*
 * Holds the Syrve suppliers, stores and conceptions known for an import, and matches a parsed
 * line's store name against the store list. The three id-and-name types format as their name, so
 * printing or concatenating one shows what the operator recognises. SyrveReferences never exposes
 * a null list, and resolving a line's store overwrites both the line's store id and, on a miss,
 * its store name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Importing
{
    public sealed class SyrveSupplier
    {
        public SyrveSupplier(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; }

        public string Name { get; }

        public override string ToString() => Name;
    }

    public sealed class SyrveStore
    {
        public SyrveStore(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; }

        public string Name { get; }

        public override string ToString() => Name;
    }

    public sealed class SyrveConception
    {
        public SyrveConception(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; }

        public string Name { get; }

        public override string ToString() => Name;
    }

    public sealed class SyrveReferences
    {
        public SyrveReferences(IReadOnlyList<SyrveSupplier> suppliers, IReadOnlyList<SyrveStore> stores,
            IReadOnlyList<SyrveConception> conceptions = null)
        {
            // Null arguments become empty lists, so lookups such as ResolveLineStore can enumerate
            // without null checks.
            Suppliers = suppliers ?? new List<SyrveSupplier>();
            Stores = stores ?? new List<SyrveStore>();
            Conceptions = conceptions ?? new List<SyrveConception>();
        }

        public IReadOnlyList<SyrveSupplier> Suppliers { get; }
        public IReadOnlyList<SyrveStore> Stores { get; }
        public IReadOnlyList<SyrveConception> Conceptions { get; }

        public void ResolveLineStore(ParsedLine line)
        {
            // Names are compared ordinal and case-insensitively, and the first match wins when two
            // stores share a name; "main store" matches "Main Store".
            var store = Stores.FirstOrDefault(item => string.Equals(item.Name, line.StoreName, StringComparison.OrdinalIgnoreCase));
            // On a miss the id becomes null and the name is cleared too, so a line never keeps a
            // store name with no id behind it.
            line.StoreId = store?.Id;
            if (store == null)
                line.StoreName = null;
        }
    }
}
