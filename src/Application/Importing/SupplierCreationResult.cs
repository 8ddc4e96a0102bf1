using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Infrastructure.Backend;

namespace InvoiceAI.Application.Importing
{
    // The outcome of one reactive supplier creation: the Backend's row plus which route actually
    // created it, and every earlier route that was skipped and the verdict it gave.
    internal sealed class SupplierCreationResult
    {
        /// <summary>
        /// Skipped is copied into a new list, so later changes to the caller's list do not show
        /// here. Null becomes empty.
        /// </summary>
        public SupplierCreationResult(
            BackendClient.CreatedSupplier supplier,
            SupplierCreationRouteKind route,
            IEnumerable<SkippedRoute> skipped)
        {
            Supplier = supplier;
            Route = route;
            Skipped = (skipped ?? Enumerable.Empty<SkippedRoute>()).ToList();
        }

        public BackendClient.CreatedSupplier Supplier { get; }

        public SupplierCreationRouteKind Route { get; }

        public IReadOnlyList<SkippedRoute> Skipped { get; }
    }

    // A creation that no route could perform: the last route's refusal, with the whole chain
    // of earlier skips for the operator and the audit log alike.
    internal sealed class SupplierCreationException : Exception
    {
        /// <summary>
        /// A null skip chain becomes empty. The copy detaches it from the caller's list.
        /// </summary>
        public SupplierCreationException(
            string message, SupplierCreationRouteKind route, Exception inner,
            IEnumerable<SkippedRoute> skipped = null) : base(message, inner)
        {
            Route = route;
            Skipped = (skipped ?? Enumerable.Empty<SkippedRoute>()).ToList();
        }

        public SupplierCreationRouteKind Route { get; }

        public IReadOnlyList<SkippedRoute> Skipped { get; }

        /// <summary>
        /// Keeps the message, route and inner exception, and replaces only the skip chain.
        /// </summary>
        public SupplierCreationException WithSkipped(IEnumerable<SkippedRoute> skipped) =>
            new SupplierCreationException(Message, Route, InnerException, skipped);
    }

    // Why a route could not be attempted at all — these are verdicts, logged, never hidden.
    public enum RouteUnavailabilityKind { NoSession, EmptyPassword, HttpStatus, Unreachable, ServiceError }

    /// <summary>
    /// The constructor is private. Instances come only from the three singletons and the two
    /// factories, and kinds without a status carry 0.
    /// </summary>
    internal sealed class RouteUnavailability
    {
        // Stateless singletons; a refusal that carries a status rides FromHttpStatus so the
        // caller can decide the next step from it.
        public static readonly RouteUnavailability NoSession =
            new RouteUnavailability(RouteUnavailabilityKind.NoSession, 0);

        public static readonly RouteUnavailability EmptyPassword =
            new RouteUnavailability(RouteUnavailabilityKind.EmptyPassword, 0);

        public static readonly RouteUnavailability Unreachable =
            new RouteUnavailability(RouteUnavailabilityKind.Unreachable, 0);

        private RouteUnavailability(RouteUnavailabilityKind kind, int httpStatus, string detail = null)
        {
            Kind = kind;
            HttpStatus = httpStatus;
            Detail = detail;
        }

        public RouteUnavailabilityKind Kind { get; }

        // The Backend's answered status, or 0 when there was none to answer with.
        public int HttpStatus { get; }

        // What the Backend said, when it said anything.
        public string Detail { get; }

        /// <summary>
        /// Example: a refusal with status 403 becomes HttpStatus with HttpStatus 403 and no detail.
        /// </summary>
        public static RouteUnavailability FromHttpStatus(int httpStatus) =>
            new RouteUnavailability(RouteUnavailabilityKind.HttpStatus, httpStatus);

        public static RouteUnavailability FromServiceError(int httpStatus, string detail) =>
            new RouteUnavailability(RouteUnavailabilityKind.ServiceError, httpStatus, detail);

        /// <summary>
        /// Example outputs: "HttpStatus(404)", "ServiceError(500:" followed by the detail and ")",
        /// or the bare kind name for the others.
        /// </summary>
        public override string ToString()
        {
            switch (Kind)
            {
                case RouteUnavailabilityKind.HttpStatus:
                    return "HttpStatus(" + HttpStatus + ")";
                case RouteUnavailabilityKind.ServiceError:
                    return "ServiceError(" + HttpStatus + ":" + Detail + ")";
                default:
                    return Kind.ToString();
            }
        }
    }

    /// <summary>
    /// Exactly one of Supplier and Unavailability is set. Both factories reject null, so Succeeded
    /// alone tells the two apart.
    /// </summary>
    internal sealed class RouteAttempt
    {
        private RouteAttempt(BackendClient.CreatedSupplier supplier, RouteUnavailability unavailability)
        {
            Supplier = supplier;
            Unavailability = unavailability;
        }

        public BackendClient.CreatedSupplier Supplier { get; }

        public RouteUnavailability Unavailability { get; }

        public bool Succeeded => Supplier != null;

        public static RouteAttempt Created(BackendClient.CreatedSupplier supplier)
            => new RouteAttempt(supplier ?? throw new ArgumentNullException("supplier"), null);

        public static RouteAttempt Unavailable(RouteUnavailability unavailability)
            => new RouteAttempt(null, unavailability ?? throw new ArgumentNullException("unavailability"));
    }

    internal sealed class SkippedRoute
    {
        public SkippedRoute(SupplierCreationRouteKind route, RouteUnavailability reason)
        {
            Route = route;
            Reason = reason;
        }

        public SupplierCreationRouteKind Route { get; }

        public RouteUnavailability Reason { get; }

        /// <summary>
        /// Reads as the route kind, a colon, then the reason's own text, such as
        /// "BackOfficeSdk:NoSession".
        /// </summary>
        public override string ToString() => Route + ":" + Reason;
    }
}
