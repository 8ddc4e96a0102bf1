/*
 * Creates products on the server and supplies the choices for the creation dialog. LoadOptions
 * reads groups and measure units through the reference catalog's entity loader. Create checks its
 * input, takes the next article from a cached sequence, calls the products service synchronously
 * and then hands the returned article to the sequence. The sequence and its load time are shared
 * state behind one lock, rebuilt from a full product scan when missing or older than three
 * minutes. SyrveProductTypeMap turns selection flags into Syrve product types for the dialog and
 * for the catalog filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Application.Products;
using InvoiceAI.Domain;
using InvoiceAI.Localization;
using Resto.Data;
using Resto.Framework.Data;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// Creates the product through `ProductsService.CreateProduct` on the bundled client. Synchronous
    /// by design: the operator must not save against a referenced id that was never created.
    /// The article comes from a scan of the full product list.
    /// </summary>
    internal sealed class SyrveProductCreator
    {
        /// <summary>
        /// Guards both the sequence and its load time. NextArticle and Create both take it.
        /// </summary>
        private readonly object _articlesLock = new object();
        /// <summary>
        /// Null until first use, and reset to null when a reload fails.
        /// </summary>
        private ProductArticleSequence _articles;
        /// <summary>
        /// UTC time of the last successful load, compared with ArticlesStayFresh.
        /// </summary>
        private DateTime _articlesLoadedAt;

        public ProductCreationOptions LoadOptions(CatalogProductTypes selection)
        {
            List<ProductGroup> groups = SyrveReferenceCatalog.LoadEntities<ProductGroup>("ProductGroup")
                .Where(
                    delegate(ProductGroup item)
                    {
                        // Deleted or unnamed groups are left out. The same filter applies to units
                        // below.
                        return !item.Deleted && !string.IsNullOrWhiteSpace(item.NameLocal);
                    })
                .OrderBy(delegate(ProductGroup item) { return item.NameLocal; })
                .ToList();
            List<MeasureUnit> units = SyrveReferenceCatalog.LoadEntities<MeasureUnit>("MeasureUnit")
                .Where(
                    delegate(MeasureUnit item)
                    {
                        return !item.Deleted && !string.IsNullOrWhiteSpace(item.NameLocal);
                    })
                .OrderBy(delegate(MeasureUnit item) { return item.NameLocal; })
                .ToList();

            return new ProductCreationOptions(groups, units, selection);
        }

        public CatalogProduct Create(string name, ProductGroup group, MeasureUnit unit, ProductType type)
        {
            // Every check runs before any remote call, so invalid input never reaches the server.
            // The name is only trimmed.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException(Strings.Get("Product_NameRequired"), "name");
            }

            if (group == null)
            {
                throw new ArgumentNullException("group");
            }

            if (unit == null)
            {
                throw new ArgumentNullException("unit");
            }

            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            // Num is null when the articles cannot be loaded, and the product is then sent without
            // an article.
            var product = new Product
            {
                NameLocal = name.Trim(),
                Parent = group,
                MainUnit = unit,
                Type = type,
                Num = NextArticle()
            };

            // Blocks until the server replies, so the returned id exists before Create returns.
            Product created = Resto.Data.ServiceClientFactory.ProductsService.CreateProduct(
                new ByValue<Product>(product),
                false,
                false).CallSync();

            // A reply without an id or a name is treated as a failure, so no half-known product
            // reaches the caller.
            if (created == null || created.Id == Guid.Empty || string.IsNullOrWhiteSpace(created.NameLocal))
            {
                throw new InvalidOperationException(Strings.Get("Syrve_ProductCreationResponseMissing"));
            }

            // Passes the article the server returned, not the one requested. When the sequence is
            // null, nothing is recorded, and the next NextArticle call rebuilds it from the
            // server.
            lock (_articlesLock)
            {
                if (_articles != null)
                {
                    _articles.Take(created.Num);
                }
            }

            return new CatalogProduct(created.Id, created.NameLocal);
        }

        /// <summary>
        /// Within three minutes the cached sequence is reused. After that, the next article request
        /// rescans the products, which picks up whatever articles the server now holds.
        /// </summary>
        private static readonly TimeSpan ArticlesStayFresh = TimeSpan.FromMinutes(3);

        private string NextArticle()
        {
            lock (_articlesLock)
            {
                // Example: a sequence loaded four minutes ago is older than ArticlesStayFresh, so
                // it is rebuilt before Next is called.
                if (_articles == null || DateTime.UtcNow - _articlesLoadedAt > ArticlesStayFresh)
                {
                    try
                    {
                        _articles = new ProductArticleSequence(LoadArticles());
                        _articlesLoadedAt = DateTime.UtcNow;
                    }
                    catch (Exception)
                    {
                        // Any load failure clears the cache and returns null, so product creation
                        // goes ahead without an article instead of failing.
                        _articles = null;
                        return null;
                    }
                }

                // Next runs under the lock, so concurrent callers on this instance reach it one at
                // a time.
                return _articles.Next();
            }
        }

        /// <summary>
        /// Unlike the catalog load, this scan does not filter out deleted entries, so their
        /// articles also count as used. Blank articles are dropped.
        /// </summary>
        private static IEnumerable<string> LoadArticles()
        {
            IServiceMethodCall<EntitiesUpdate> call =
                Resto.Data.ServiceClientFactory.EntitiesService.GetEntitiesUpdate(
                    0, new List<string> { "Product" });
            EntitiesUpdate update = call.CallSync();
            if (update == null || update.Items == null)
            {
                return Enumerable.Empty<string>();
            }

            return update.Items
                .Select(delegate(EntitiesUpdateItem item) { return item.Entity; })
                .OfType<Product>()
                .Select(delegate(Product product) { return product.Num; })
                .Where(delegate(string article) { return !string.IsNullOrWhiteSpace(article); })
                .ToList();
        }
    }

    /// <summary>
    /// The choices for the product creation dialog. The type list is limited to the selected
    /// product types.
    /// </summary>
    internal sealed class ProductCreationOptions
    {
        public ProductCreationOptions(
            IReadOnlyList<ProductGroup> groups,
            IReadOnlyList<MeasureUnit> units,
            CatalogProductTypes selection)
        {
            // Null lists become empty, so the dialog can bind to them without null checks.
            Groups = groups ?? new List<ProductGroup>();
            Units = units ?? new List<MeasureUnit>();
            // The selection is normalized before mapping, unlike SyrveProductCatalog.Select, which
            // maps the flags as given.
            Types = SyrveProductTypeMap.SyrveTypesOf(ProductTypeSelection.Normalize(selection));
        }

        public IReadOnlyList<ProductGroup> Groups { get; private set; }
        public IReadOnlyList<MeasureUnit> Units { get; private set; }
        public IReadOnlyList<ProductType> Types { get; private set; }
    }

    internal static class SyrveProductTypeMap
    {
        /// <summary>
        /// Only Goods and Prepared have a Syrve type here.
        /// </summary>
        private static readonly IReadOnlyDictionary<CatalogProductTypes, ProductType> Types =
            new Dictionary<CatalogProductTypes, ProductType>
            {
                { CatalogProductTypes.Goods, ProductType.GOODS },
                { CatalogProductTypes.Prepared, ProductType.PREPARED }
            };

        public static IReadOnlyList<ProductType> SyrveTypesOf(CatalogProductTypes selection)
        {
            return ProductTypeSelection.Members(selection).Select(
                delegate(CatalogProductTypes type)
                {
                    // A selection member with no entry in Types throws KeyNotFoundException.
                    return Types[type];
                }).ToList();
        }
    }
}
