using System;
using System.Collections.Generic;

namespace InvoiceAI.Application.Matching
{
    /// <summary>
    /// What the plugin remembers of a supplier's lines, as the line matcher reads it.
    /// </summary>
    public interface IProductMemory
    {
        /// <summary>The product last confirmed for the supplier's own code, or null.</summary>
        Guid? FindProductBySupplierCode(Guid supplierId, string supplierCode);

        /// <summary>Every product the supplier has delivered; empty when none is known.</summary>
        ISet<Guid> ProductsOf(Guid supplierId);

        /// <summary>The product remembered for this printed name, compared in NameKey form.</summary>
        Guid? FindProductByName(Guid supplierId, string name);

        /// <summary>The product of the closest remembered name, or null when none is close.</summary>
        RecalledProduct FindProductBySimilarName(Guid supplierId, string name);
    }
}
