/*
 * Turns the settings into an ordered list of supplier-creation routes and wraps them in a flow
 * that audits to a file. SupplierCreationPlan decides which route kinds exist and their order, and
 * CreateRoute maps each kind to a concrete route object. Keeping those two steps apart lets the
 * order be checked without constructing a route. Each call to Create builds fresh route objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Diagnostics;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Syrve;

namespace InvoiceAI.Application.Importing
{
    internal static class SupplierCreationFlowFactory
    {
        public static SupplierCreationFlow Create(InvoiceSettings settings) =>
            new SupplierCreationFlow(BuildRoutes(settings), new FileSupplierCreationAudit());

        // Exposed for the tests: the default order reaches no Backend unless the settings
        // grant it.
        internal static IReadOnlyList<ISupplierCreationRoute> BuildRoutes(InvoiceSettings settings) =>
            SupplierCreationPlan.Resolve(settings.SupplierCreationOrder, settings.AllowBackendSupplierCreation)
                .Select(kind => CreateRoute(kind, settings))
                .ToList();

        /// <summary>
        /// Resolve yields only the three kinds handled here, and each kind gets its own gateway or
        /// credentials provider.
        /// </summary>
        private static ISupplierCreationRoute CreateRoute(SupplierCreationRouteKind kind, InvoiceSettings settings)
        {
            switch (kind)
            {
                case SupplierCreationRouteKind.BackOfficeSdk:
                    return new SdkSupplierRoute(new SdkSyrveUserGateway());
                case SupplierCreationRouteKind.BackOfficeSession:
                    return new SessionSupplierRoute(new ReflectedSyrveSessionCredentialsProvider(), null);
                case SupplierCreationRouteKind.Backend:
                    // The client comes from a factory delegate, so BackendBaseUrl and
                    // OrganizationApiKey are read from the settings object when the route invokes
                    // it, while OrganizationId is read now.
                    return new BackendSupplierRoute(
                        () => new BackendClient(settings.BackendBaseUrl, settings.OrganizationApiKey, (HttpMessageHandler)null),
                        settings.OrganizationId);
                default:
                    throw new ArgumentOutOfRangeException("kind", kind, null);
            }
        }
    }

    // The order the settings describe, kept separate from construction so a test can assert
    // which routes exist without building them.
    internal static class SupplierCreationPlan
    {
        /// <summary>
        /// RestApiFirst puts the session route before the SDK route, and any other order value puts
        /// the SDK route first; for example, RestApiFirst with allowBackend true gives
        /// BackOfficeSession, BackOfficeSdk, Backend.
        /// </summary>
        public static IReadOnlyList<SupplierCreationRouteKind> Resolve(SupplierCreationOrder order, bool allowBackend)
        {
            var kinds = order == SupplierCreationOrder.RestApiFirst
                ? new List<SupplierCreationRouteKind>
                {
                    SupplierCreationRouteKind.BackOfficeSession,
                    SupplierCreationRouteKind.BackOfficeSdk
                }
                : new List<SupplierCreationRouteKind>
                {
                    SupplierCreationRouteKind.BackOfficeSdk,
                    SupplierCreationRouteKind.BackOfficeSession
                };
            // Backend is appended last, so the flow reaches it only after both back-office routes
            // were skipped.
            if (allowBackend)
                kinds.Add(SupplierCreationRouteKind.Backend);
            return kinds;
        }
    }
}
