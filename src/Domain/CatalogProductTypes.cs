using System;

namespace InvoiceAI.Domain
{
    /// <summary>
    /// The back office's product types a catalogue load may take in. Stored as a number in the
    /// settings and catalogue snapshot files.
    /// </summary>
    [Flags]
    public enum CatalogProductTypes
    {
        None = 0,
        Goods = 1,
        Prepared = 2
    }
}
