/*
 * Assembles the supplier creation flow from settings. SupplierCreationPlan yields the ordered
 * route kinds, each kind becomes its route adapter, and the list is handed to the flow together
 * with a file audit. BuildRoutes materializes the list with ToList, so the plan and the adapters
 * are created once per call. The Backend route receives a lambda instead of a client, so each
 * BackendClient is built from the settings values current at the moment that lambda runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Diagnostics;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Syrve;

namespace InvoiceAI.Application.Importing
{
    internal static class SupplierCreationFlowFactory
    {
        public static SupplierCreationFlow Create(InvoiceSettings settings)
        {
            return new SupplierCreationFlow(BuildRoutes(settings), new FileSupplierCreationAudit());
        }

        internal static IReadOnlyList<ISupplierCreationRoute> BuildRoutes(InvoiceSettings settings)
        {
            return SupplierCreationPlan
                .Resolve(settings.SupplierCreationOrder, settings.AllowBackendSupplierCreation)
                .Select(kind => CreateRoute(kind, settings)).ToList();
        }

        private static ISupplierCreationRoute CreateRoute(SupplierCreationRouteKind kind, InvoiceSettings settings)
        {
            switch (kind)
            {
                case SupplierCreationRouteKind.BackOfficeSdk:
                    return new SdkSupplierRoute(new SdkSyrveUserGateway());
                case SupplierCreationRouteKind.BackOfficeSession:
                    return new SessionSupplierRoute(new ReflectedSyrveSessionCredentialsProvider(), null);
                case SupplierCreationRouteKind.Backend:
                    return new BackendSupplierRoute(
                        () => new BackendClient(settings.BackendBaseUrl, settings.OrganizationApiKey, null),
                        settings.OrganizationId);
                default:
                    // Cannot be reached for kinds coming from SupplierCreationPlan, since it
                    // yields only the three kinds handled above.
                    throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
            }
        }
    }
}
