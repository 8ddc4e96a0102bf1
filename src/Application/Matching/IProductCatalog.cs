/*
 * Loads the catalog products that match the requested product types.
 */
using System.Collections.Generic;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Matching
{
    public interface IProductCatalog
    {
        IReadOnlyList<CatalogProduct> Load(CatalogProductTypes types);
    }
}
