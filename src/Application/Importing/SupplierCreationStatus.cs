using System.Linq;

namespace InvoiceAI.Application.Importing
{
    internal static class SupplierCreationStatus
    {
        // The toast line after a created supplier: who was selected in Syrve (or that the
        // row is not visible in the listing yet and must be reloaded), which route actually
        // created it, and which earlier routes were skipped and for what reason.
        public static string Created(SupplierCreationResult result, string selectedSupplierName)
        {
            // A null name means the created row could not be selected yet; an empty string still
            // counts as a name.
            var created = selectedSupplierName == null
                ? InvoiceAI.Localization.Strings.Get("Supplier_CreatedNotIndexed")
                : InvoiceAI.Localization.Strings.Format("Supplier_CreatedAndSelected", selectedSupplierName);
            return Join(
                created,
                InvoiceAI.Localization.Strings.Format("Supplier_CreatedVia", RouteLabel(result.Route)),
                SkippedNotes(result.Skipped));
        }

        // The last route's refusal, with the earlier skips, for the modal.
        public static string Failed(SupplierCreationException error) =>
            Join(error.Message, SkippedNotes(error.Skipped));

        /// <summary>
        /// Null and empty parts are dropped, so an empty skip list adds no trailing space.
        /// </summary>
        private static string Join(params string[] parts)
            => string.Join(" ", parts.Where(part => !string.IsNullOrEmpty(part)));

        private static string SkippedNotes(System.Collections.Generic.IEnumerable<SkippedRoute> skipped) =>
            string.Join(" ", skipped.Select(item =>
                InvoiceAI.Localization.Strings.Format("Supplier_RouteSkipped",
                    RouteLabel(item.Route), Reason(item.Reason))));

        /// <summary>
        /// Any kind other than the two back-office ones is labelled as the Backend.
        /// </summary>
        private static string RouteLabel(SupplierCreationRouteKind route)
        {
            switch (route)
            {
                case SupplierCreationRouteKind.BackOfficeSdk:
                    return InvoiceAI.Localization.Strings.Get("Supplier_RouteBackOfficeSdk");
                case SupplierCreationRouteKind.BackOfficeSession:
                    return InvoiceAI.Localization.Strings.Get("Supplier_RouteBackOfficeSession");
                default:
                    return InvoiceAI.Localization.Strings.Get("Supplier_RouteBackend");
            }
        }

        // The Backend's own message, with its status when it answered with one; without a status
        // the message stands alone.
        private static string ServiceErrorText(RouteUnavailability reason) =>
            reason.HttpStatus <= 0 ? reason.Detail : "HTTP " + reason.HttpStatus + ", " + reason.Detail;

        /// <summary>
        /// Unreachable and any kind not listed here share the unreachable text.
        /// </summary>
        private static string Reason(RouteUnavailability reason)
        {
            switch (reason.Kind)
            {
                case RouteUnavailabilityKind.NoSession:
                    return InvoiceAI.Localization.Strings.Get("Supplier_SkipNoSession");
                case RouteUnavailabilityKind.EmptyPassword:
                    return InvoiceAI.Localization.Strings.Get("Supplier_SkipEmptyPassword");
                case RouteUnavailabilityKind.HttpStatus:
                    return InvoiceAI.Localization.Strings.Format("Supplier_SkipHttpStatus", reason.HttpStatus);
                case RouteUnavailabilityKind.ServiceError:
                    return InvoiceAI.Localization.Strings.Format("Supplier_SkipServiceError",
                        ServiceErrorText(reason));
                default:
                    return InvoiceAI.Localization.Strings.Get("Supplier_SkipUnreachable");
            }
        }
    }
}
