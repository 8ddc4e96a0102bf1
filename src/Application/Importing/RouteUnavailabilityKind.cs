/*
 * Kinds of reason a route can give for declining supplier creation.
 */
namespace InvoiceAI.Application.Importing
{
    internal enum RouteUnavailabilityKind
    {
        NoSession = 0,
        EmptyPassword = 1,
        HttpStatus = 2,
        Unreachable = 3,
        ServiceError = 4
    }
}
