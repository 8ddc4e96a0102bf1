/*
 * Builds the operator's status line after supplier creation from localized strings. Created starts
 * with either a selected-supplier text or a not-indexed text, then names the route that did the
 * work, then adds one note per skipped route. Failed uses the exception message followed by the
 * same notes. Join drops null and empty pieces, so a result with no skipped routes ends without a
 * stray space.
 */
using System.Linq;
using InvoiceAI.Localization;

namespace InvoiceAI.Application.Importing
{
    /// <summary>
    /// Текст строки состояния по итогу создания. Живёт отдельно от формы и от адаптера:
    /// так решение «что сказать оператору» проверяется одним модульным тестом без сети, БД и UI.
    /// </summary>
    internal static class SupplierCreationStatus
    {
        public static string Created(SupplierCreationResult result, string selectedSupplierName)
        {
            // A null name selects the Supplier_CreatedNotIndexed text; any other name is inserted
            // into Supplier_CreatedAndSelected.
            string head = selectedSupplierName == null
                ? Strings.Get("Supplier_CreatedNotIndexed")
                : Strings.Format("Supplier_CreatedAndSelected", selectedSupplierName);
            return Join(head,
                Strings.Format("Supplier_CreatedVia", RouteLabel(result.Route)),
                SkippedNotes(result.Skipped));
        }

        public static string Failed(SupplierCreationException error)
        {
            return Join(error.Message, SkippedNotes(error.Skipped));
        }

        private static string Join(params string[] parts)
        {
            return string.Join(" ", parts.Where(part => !string.IsNullOrEmpty(part)));
        }

        private static string SkippedNotes(System.Collections.Generic.IEnumerable<SkippedRoute> skipped)
        {
            // An empty skipped list yields an empty string, which Join then drops.
            return string.Join(" ", skipped.Select(item =>
                Strings.Format("Supplier_RouteSkipped", RouteLabel(item.Route), Reason(item.Reason))));
        }

        private static string RouteLabel(SupplierCreationRouteKind route)
        {
            switch (route)
            {
                case SupplierCreationRouteKind.BackOfficeSdk: return Strings.Get("Supplier_RouteBackOfficeSdk");
                case SupplierCreationRouteKind.BackOfficeSession: return Strings.Get("Supplier_RouteBackOfficeSession");
                // Backend and any other kind fall through to the backend label.
                default: return Strings.Get("Supplier_RouteBackend");
            }
        }

        private static string ServiceErrorText(RouteUnavailability reason)
        {
            // Status 502 with detail X gives "HTTP 502, X"; status 0 gives the detail alone, which
            // may be null.
            return reason.HttpStatus > 0 ? "HTTP " + reason.HttpStatus + ", " + reason.Detail : reason.Detail;
        }

        private static string Reason(RouteUnavailability reason)
        {
            switch (reason.Kind)
            {
                case RouteUnavailabilityKind.NoSession: return Strings.Get("Supplier_SkipNoSession");
                case RouteUnavailabilityKind.EmptyPassword: return Strings.Get("Supplier_SkipEmptyPassword");
                case RouteUnavailabilityKind.HttpStatus: return Strings.Format("Supplier_SkipHttpStatus", reason.HttpStatus);
                case RouteUnavailabilityKind.ServiceError: return Strings.Format("Supplier_SkipServiceError", ServiceErrorText(reason));
                // Unreachable and any unlisted kind share the unreachable text.
                default: return Strings.Get("Supplier_SkipUnreachable");
            }
        }
    }
}
