/*
 * Describes why a route declined to create a supplier. Reasons that carry no data are shared
 * singletons with status 0. HttpStatus and ServiceError reasons are built per call by the
 * factories, which store the status code and, for service errors, a detail text. ToString gives a
 * compact log form, such as HttpStatus(403) or ServiceError(500:detail), and the bare kind name
 * for every other kind.
 */
namespace InvoiceAI.Application.Importing
{
    /// <summary>Почему маршрут не смог создать сотрудника и уступил следующему.</summary>
    internal sealed class RouteUnavailability
    {
        public static readonly RouteUnavailability NoSession =
            new RouteUnavailability(RouteUnavailabilityKind.NoSession, 0);

        public static readonly RouteUnavailability EmptyPassword =
            new RouteUnavailability(RouteUnavailabilityKind.EmptyPassword, 0);

        public static readonly RouteUnavailability Unreachable =
            new RouteUnavailability(RouteUnavailabilityKind.Unreachable, 0);

        public RouteUnavailabilityKind Kind { get; }

        /// <summary>
        /// Zero for the shared reasons; otherwise the status passed to the factory.
        /// </summary>
        public int HttpStatus { get; }

        public string Detail { get; }

        /// <summary>
        /// Detail defaults to null, so only FromServiceError ever sets it.
        /// </summary>
        private RouteUnavailability(RouteUnavailabilityKind kind, int httpStatus, string detail = null)
        {
            Kind = kind;
            HttpStatus = httpStatus;
            Detail = detail;
        }

        public static RouteUnavailability FromHttpStatus(int httpStatus)
        {
            return new RouteUnavailability(RouteUnavailabilityKind.HttpStatus, httpStatus);
        }

        public static RouteUnavailability FromServiceError(int httpStatus, string detail)
        {
            return new RouteUnavailability(RouteUnavailabilityKind.ServiceError, httpStatus, detail);
        }

        public override string ToString()
        {
            switch (Kind)
            {
                case RouteUnavailabilityKind.HttpStatus:
                    return string.Format("HttpStatus({0})", HttpStatus);
                case RouteUnavailabilityKind.ServiceError:
                    return string.Format("ServiceError({0}:{1})", HttpStatus, Detail);
                default:
                    return Kind.ToString();
            }
        }
    }
}
