/*
 * Chooses whether the SDK route or the session route is tried first.
 */
namespace InvoiceAI.Application.Importing
{
    public enum SupplierCreationOrder
    {
        SdkFirst = 0,
        RestApiFirst = 1
    }
}
