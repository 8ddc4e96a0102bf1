/*
 * Pairs a route that declined with its reason, so each skipped route keeps its own cause.
 */
namespace InvoiceAI.Application.Importing
{
    /// <summary>Маршрут, который прошёл мимо без создания, и причина. У каждого маршрута своя.</summary>
    internal sealed class SkippedRoute
    {
        public SupplierCreationRouteKind Route { get; }

        public RouteUnavailability Reason { get; }

        public SkippedRoute(SupplierCreationRouteKind route, RouteUnavailability reason)
        {
            Route = route;
            Reason = reason;
        }

        public override string ToString()
        {
            // Formats as route:reason, for example BackOfficeSdk:NoSession; a null reason prints
            // as an empty part after the colon.
            return string.Format("{0}:{1}", Route, Reason);
        }
    }
}
