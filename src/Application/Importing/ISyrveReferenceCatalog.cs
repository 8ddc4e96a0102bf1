namespace InvoiceAI.Application.Importing
{
    /// <summary>
    /// The shop's VAT switch and currencies.
    /// </summary>
    public interface ISyrveReferenceCatalog
    {
        /// <summary>
        /// Both parts come back from this one call; there is no separate load for either.
        /// </summary>
        SyrveReferences Load();
    }
}
