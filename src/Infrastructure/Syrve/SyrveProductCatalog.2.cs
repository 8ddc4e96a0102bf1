/*
 * Reads product entities from the SDK entity service in one synchronous call and turns the goods
 * among them into catalog products with their containers. Load filters the raw items and passes
 * each remaining product to ToCatalogProduct. The result is sorted by name under the current
 * culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Data;
using Resto.Framework.Data;
using InvoiceAI.Application.Matching;
using InvoiceAI.Domain;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// Loads the goods known to the installation's SDK client. Every call
    /// takes a fresh snapshot.
    /// </summary>
    public sealed class SyrveProductCatalog : IProductCatalog
    {
        public IReadOnlyList<CatalogProduct> Load()
        {
            var request = ServiceClientFactory.EntitiesService.GetEntitiesUpdate(0, new List<String> { "Product" });
            var update = request.CallSync();
            // A missing response or item list gives an empty catalog instead of an exception.
            if (update == null || update.Items == null) return new List<CatalogProduct>();

            // Items are filtered twice. The update item's deleted flag and type tag are checked
            // first. Then the product itself must not be deleted, must have a non-blank local name
            // and must be of type GOODS, so dishes and other kinds never appear.
            return update.Items
                .Where(item => !item.Deleted && item.Type == "Product")
                .Select(item => item.Entity)
                .OfType<Product>()
                .Where(product => !product.Deleted
                    && !String.IsNullOrWhiteSpace(product.NameLocal)
                    && product.Type == ProductType.GOODS)
                .Select(ToCatalogProduct)
                .OrderBy(product => product.Name, StringComparer.CurrentCulture)
                .ToList();
        }

        private static CatalogProduct ToCatalogProduct(Product product)
        {
            // A null container list maps to no containers. A count of 0 or below becomes 1.
            var containers = (product.NonDeletedContainers ?? new List<Container>()).Select(container =>
                new CatalogContainer(
                    container.Id,
                    container.Name,
                    container.Count > 0m ? container.Count : 1m)) // zero-count container
                .ToList();

            return new CatalogProduct(
                product.Id,
                product.NameLocal,
                product.MainUnit?.NameLocal,
                product.DefaultContainerId,
                containers,
                product.Parent?.NameLocal);
        }
    }
}
