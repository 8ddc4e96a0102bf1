/*
 * Tries each route in list order with the same draft and returns on the first success, carrying
 * that route's kind and every route skipped before it. A route that answers unavailable is added
 * to the skip list and the loop moves on. A SupplierCreationException ends the chain at once,
 * re-made with the skips so far, while any other exception is audited and rethrown untouched. If
 * every route declines, the error names the last skipped route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using InvoiceAI.Infrastructure.Backend;

namespace InvoiceAI.Application.Importing
{
    // The supplier-creation flow: try the configured routes in order, audit what was skipped,
    // and fail loudly — never a silent no-op.
    internal sealed class SupplierCreationFlow
    {
        private readonly IReadOnlyList<ISupplierCreationRoute> _routes;
        private readonly ISupplierCreationAudit _audit;

        public SupplierCreationFlow(IReadOnlyList<ISupplierCreationRoute> routes, ISupplierCreationAudit audit)
        {
            _routes = routes ?? throw new ArgumentNullException("routes");
            _audit = audit ?? throw new ArgumentNullException("audit");
        }

        public async Task<SupplierCreationResult> CreateAsync(SupplierDraft draft)
        {
            // Grows across iterations and is handed to the result, the audit and any exception, so
            // each of them sees the routes passed over before the outcome.
            var skipped = new List<SkippedRoute>();
            foreach (var route in _routes)
            {
                RouteAttempt attempt;
                try
                {
                    attempt = await route.AttemptAsync(draft);
                }
                catch (SupplierCreationException ex)
                {
                    // WithSkipped builds a new exception with the flow's skip list, replacing any
                    // the route attached, and keeps the route's message and inner exception.
                    var failure = ex.WithSkipped(skipped);
                    _audit.Failed(route.Kind, failure.Skipped, failure);
                    throw failure;
                }
                catch (Exception ex)
                {
                    // A programming error, not a route verdict: never skip past it.
                    _audit.Failed(route.Kind, skipped, ex);
                    // A bare throw keeps the original exception and its stack trace.
                    throw;
                }

                if (attempt.Succeeded)
                {
                    var created = new SupplierCreationResult(attempt.Supplier, route.Kind, skipped);
                    _audit.Created(created);
                    return created;
                }

                skipped.Add(new SkippedRoute(route.Kind, attempt.Unavailability));
            }

            // Every failed iteration adds one entry and a success returns, so an empty list here
            // means _routes itself was empty.
            if (skipped.Count == 0)
                throw new InvalidOperationException("No supplier creation routes are configured.");

            // With Sdk and Session both unavailable, Route is Session and Skipped holds both
            // entries.
            var error = new SupplierCreationException(
                InvoiceAI.Localization.Strings.Get("Supplier_NoRouteAvailable"),
                skipped.Last().Route, null, skipped);
            _audit.Failed(error.Route, error.Skipped, error);
            throw error;
        }
    }
}
