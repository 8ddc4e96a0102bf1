/*
 * Loads the Syrve reference lists: suppliers, stores and conceptions.
 */
namespace InvoiceAI.Application.Importing
{
    public interface ISyrveReferenceCatalog
    {
        SyrveReferences Load();
    }
}
