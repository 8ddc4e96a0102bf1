/*
 * Creates a supplier by trying each configured route in order until one succeeds. Routes that
 * report themselves unavailable are collected in skipped. They are passed along with the created
 * supplier to the audit, or with the failure that ends the attempt. An exception from any route
 * stops the search at once and is audited before it propagates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace InvoiceAI.Application.Importing
{
    internal sealed class SupplierCreationFlow
    {
        private readonly IReadOnlyList<ISupplierCreationRoute> _routes;
        private readonly ISupplierCreationAudit _audit;

        public SupplierCreationFlow(IReadOnlyList<ISupplierCreationRoute> routes, ISupplierCreationAudit audit)
        {
            _routes = routes ?? throw new ArgumentNullException(nameof(routes));
            _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        }

        public async Task<SupplierCreationResult> CreateAsync(SupplierDraft draft)
        {
            var skipped = new List<SkippedRoute>();
            foreach (var route in _routes)
            {
                RouteAttempt attempt;
                try { attempt = await route.AttemptAsync(draft); }
                catch (SupplierCreationException error)
                {
                    // The route's own exception is rebuilt through WithSkipped so it also carries
                    // the routes already passed over. The rebuilt exception is then audited and
                    // thrown.
                    var failure = error.WithSkipped(skipped);
                    _audit.Failed(route.Kind, failure.Skipped, failure);
                    throw failure;
                }
                catch (Exception error) { _audit.Failed(route.Kind, skipped, error); throw; }

                if (attempt.Succeeded)
                {
                    var result = new SupplierCreationResult(attempt.Supplier, route.Kind, skipped);
                    _audit.Created(result);
                    return result;
                }
                skipped.Add(new SkippedRoute(route.Kind, attempt.Unavailability));
            }
            // Only an empty route list can leave skipped empty here. That case throws without an
            // audit entry.
            if (skipped.Count == 0) throw new InvalidOperationException("No supplier creation routes are configured.");
            // When every route was unavailable, the failure names the last route tried and lists
            // all of them.
            var noAuthority = new SupplierCreationException(InvoiceAI.Localization.Strings.Get("Supplier_NoRouteAvailable"), skipped.Last().Route, null, skipped);
            _audit.Failed(noAuthority.Route, noAuthority.Skipped, noAuthority);
            throw noAuthority;
        }
    }
}
