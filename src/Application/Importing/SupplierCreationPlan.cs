/*
 * Turns the order setting and the backend switch into an ordered list of route kinds. Both
 * BackOffice routes are always included and only their order changes. Backend, when allowed, is
 * always last.
 */
using System.Collections.Generic;

namespace InvoiceAI.Application.Importing
{
    /// <summary>
    /// Превращает настройку порядка и решение о бэкенде в упорядоченный список маршрутов.
    /// Чистая логика без сети и UI: её дешёво и точно проверять модульными тестами.
    /// </summary>
    internal static class SupplierCreationPlan
    {
        public static IReadOnlyList<SupplierCreationRouteKind> Resolve(SupplierCreationOrder order, bool allowBackend)
        {
            var plan = new List<SupplierCreationRouteKind>();
            // Any value other than RestApiFirst, including an undefined number, falls back to the
            // SDK-first order. Example: RestApiFirst with allowBackend true gives
            // BackOfficeSession, BackOfficeSdk, Backend.
            if (order == SupplierCreationOrder.RestApiFirst)
            {
                plan.Add(SupplierCreationRouteKind.BackOfficeSession);
                plan.Add(SupplierCreationRouteKind.BackOfficeSdk);
            }
            else
            {
                plan.Add(SupplierCreationRouteKind.BackOfficeSdk);
                plan.Add(SupplierCreationRouteKind.BackOfficeSession);
            }

            if (allowBackend) plan.Add(SupplierCreationRouteKind.Backend);
            return plan;
        }
    }
}
