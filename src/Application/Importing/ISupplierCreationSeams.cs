using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace InvoiceAI.Application.Importing
{
    /// <summary>
    /// One route by which a supplier can be created.
    /// </summary>
    internal interface ISupplierCreationRoute
    {
        /// <summary>
        /// Failed reports a route by this kind, so each route needs its own kind to be told apart
        /// in the audit trail.
        /// </summary>
        SupplierCreationRouteKind Kind { get; }
        Task<RouteAttempt> AttemptAsync(SupplierDraft draft);
    }

    /// <summary>
    /// Records how a supplier creation ended. The audit trail is diagnostics, so its failures are
    /// swallowed by the caller, never by an implementation.
    /// </summary>
    internal interface ISupplierCreationAudit
    {
        /// <param name="result">The evidence the supplier exists.</param>
        void Created(SupplierCreationResult result);
        void Failed(SupplierCreationRouteKind route, IReadOnlyList<SkippedRoute> skipped, Exception error);
    }
}
