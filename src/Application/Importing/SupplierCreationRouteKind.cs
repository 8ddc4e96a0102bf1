/*
 * Kinds of route that can create a supplier.
 */
namespace InvoiceAI.Application.Importing
{
    internal enum SupplierCreationRouteKind
    {
        BackOfficeSdk,
        BackOfficeSession,
        Backend
    }
}
