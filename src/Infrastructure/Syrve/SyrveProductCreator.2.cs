/*
 * Loads the choices offered when creating a product, and creates one through the SDK products
 * service. LoadOptions reads product groups and measure units through
 * SyrveReferenceCatalog.LoadEntities, drops deleted and nameless ones and sorts them by local
 * name. ProductCreationOptions bundles those lists with the two allowed product types. Create
 * checks its arguments, sends a new Product synchronously and turns the server's reply into a
 * CatalogProduct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Data;
using Resto.Framework.Data;
using InvoiceAI.Application.Matching;
using InvoiceAI.Domain;
using InvoiceAI.Localization;

namespace InvoiceAI.Infrastructure.Syrve
{
    internal sealed class SyrveProductCreator
    {
        public ProductCreationOptions LoadOptions()
        {
            var groups = SyrveReferenceCatalog.LoadEntities<ProductGroup>("ProductGroup")
                .Where(item => !item.Deleted && !String.IsNullOrWhiteSpace(item.NameLocal))
                .OrderBy(item => item.NameLocal, StringComparer.CurrentCulture)
                .ToList();
            var units = SyrveReferenceCatalog.LoadEntities<MeasureUnit>("MeasureUnit")
                .Where(item => !item.Deleted && !String.IsNullOrWhiteSpace(item.NameLocal))
                .OrderBy(item => item.NameLocal, StringComparer.CurrentCulture)
                .ToList();
            return new ProductCreationOptions(groups, units);
        }

        public CatalogProduct Create(String name, ProductGroup group, MeasureUnit unit, ProductType type)
        {
            // The name is checked here and trimmed before saving, so "  Flour " is stored as
            // "Flour".
            if (String.IsNullOrWhiteSpace(name)) throw new ArgumentException(Strings.Get("Product_NameRequired"), "name");
            if (group == null) throw new ArgumentNullException("group");
            if (unit == null) throw new ArgumentNullException("unit");
            if (type == null) throw new ArgumentNullException("type");

            var product = new Product { NameLocal = name.Trim(), Parent = group, MainUnit = unit, Type = type };
            var request = ServiceClientFactory.ProductsService.CreateProduct(new ByValue<Product>(product), false, false);
            var created = request.CallSync();
            // A reply with no object, an empty id or a blank name is treated as a failed creation.
            if (created == null || created.Id == Guid.Empty || String.IsNullOrWhiteSpace(created.NameLocal))
            {
                throw new InvalidOperationException(Strings.Get("Syrve_ProductCreationResponseMissing"));
            }
            // Only the id and name returned by the server are passed on, not the submitted values.
            return new CatalogProduct(created.Id, created.NameLocal);
        }
    }

    internal sealed class ProductCreationOptions
    {
        public ProductCreationOptions(IReadOnlyList<ProductGroup> groups, IReadOnlyList<MeasureUnit> units)
        {
            // Null lists become empty ones, so Groups and Units are never null.
            Groups = groups ?? new List<ProductGroup>();
            Units = units ?? new List<MeasureUnit>();
        }
        public IReadOnlyList<ProductGroup> Groups { get; }
        public IReadOnlyList<MeasureUnit> Units { get; }
        /// <summary>
        /// Only GOODS passes the filter in SyrveProductCatalog.Load, so a product created as DISH
        /// is not listed there.
        /// </summary>
        public IReadOnlyList<ProductType> Types { get; } = new[] { ProductType.GOODS, ProductType.DISH };
    }
}
