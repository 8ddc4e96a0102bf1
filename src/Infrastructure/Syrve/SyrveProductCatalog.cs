/*
 * Loads the product catalog from the SDK entity service. One synchronous call fetches the Product
 * entities and drops deleted entries, and Select narrows the rest to the requested product types,
 * turns each into a catalog entry with its containers and sorts the entries by name. After a load,
 * the result count, the type of each loaded product and the elapsed time go to a shared size
 * tracker. A missing reply gives an empty list and records nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Application.Matching;
using InvoiceAI.Application.Workstation;
using InvoiceAI.Domain;
using Resto.Data;
using Resto.Framework.Data;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// Product catalog through the bundled SDK client. Only active products of the accepted types
    /// are offered, together with their non-deleted containers.
    /// </summary>
    public sealed class SyrveProductCatalog : IProductCatalog
    {
        public IReadOnlyList<CatalogProduct> Load(CatalogProductTypes types)
        {
            // The timer starts before the remote call, so the recorded time includes the fetch.
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();

            IServiceMethodCall<EntitiesUpdate> call =
                Resto.Data.ServiceClientFactory.EntitiesService.GetEntitiesUpdate(
                    0, new List<string> { "Product" });
            // Blocks until the server replies.
            EntitiesUpdate update = call.CallSync();
            // Nothing is recorded to the size tracker on this path.
            if (update == null || update.Items == null)
            {
                return new List<CatalogProduct>();
            }

            List<Product> products = update.Items
                .Where(
                    delegate(EntitiesUpdateItem item)
                    {
                        // The item and the entity both carry a deleted flag, and both are checked.
                        return !item.Deleted && item.Type == "Product";
                    })
                .Select(
                        delegate(EntitiesUpdateItem item)
                        {
                            return item.Entity;
                        })
                .OfType<Product>()
                .Where(delegate(Product product) { return !product.Deleted; })
                .ToList();

            IReadOnlyList<CatalogProduct> result = Select(products, types);
            // The type values cover all non-deleted products, not only the accepted ones, while
            // the count is of the filtered result. A product with no type passes null.
            CatalogSizeTracker.Shared.Record(
                CatalogSize.From(
                    result.Count,
                    products.Select(delegate(Product product) { return product.Type == null ? null : product.Type._Value; }),
                    watch.ElapsedMilliseconds));
            return result;
        }

        internal static IReadOnlyList<CatalogProduct> Select(IEnumerable<Product> products, CatalogProductTypes types)
        {
            // The selection flags are mapped as given, without normalizing.
            IReadOnlyList<ProductType> accepted = SyrveProductTypeMap.SyrveTypesOf(types);
            return products
                .Where(
                    delegate(Product product)
                    {
                        // Deleted is checked here too, so any product list passed to Select gets
                        // the same filter. A blank local name excludes the product.
                        return !product.Deleted
                            && !string.IsNullOrWhiteSpace(product.NameLocal)
                            && accepted.Contains(product.Type);
                    })
                .Select(ToCatalogProduct)
                .OrderBy(delegate(CatalogProduct product) { return product.Name; })
                .ToList();
        }

        private static CatalogProduct ToCatalogProduct(Product product)
        {
            List<CatalogContainer> containers = (product.NonDeletedContainers
                    ?? new List<Container>())
                .Select(
                    delegate(Container container)
                    {
                        // A container count of zero or less is stored as 1, so each container
                        // carries a positive count. For example, 0 becomes 1, and 6 stays 6.
                        return new CatalogContainer(
                            container.Id, container.Name,
                            container.Count <= 0m ? 1m : container.Count);
                    })
                .ToList();

            // The unit name and the group name are null when missing. The default container id is
            // passed through without being checked against the container list.
            return new CatalogProduct(
                product.Id,
                product.NameLocal,
                product.MainUnit == null ? null : product.MainUnit.NameLocal,
                product.DefaultContainerId,
                containers,
                product.Parent == null ? null : product.Parent.NameLocal);
        }
    }
}
