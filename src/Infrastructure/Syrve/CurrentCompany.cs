using System;
using System.Threading.Tasks;
using Resto.Common;
using Resto.Data;
using Resto.Framework.Data;

namespace InvoiceAI.Infrastructure.Syrve
{
    // The company of the open BackOffice session, read live.
    internal static class CurrentCompany
    {
        /// <summary>
        /// Empty string, not null, when no corporation is loaded, so callers can treat "" as no
        /// company without a null check.
        /// </summary>
        public static string Id => CompanySetup.NullableCorporation?.Id.ToString() ?? "";

        // CRM id of the open installation.
        public static string CrmId => CompanySetup.NullableCorporation?.CrmId ?? "";
    }

    // The department the open session is in, if any.
    internal static class CurrentDepartment
    {
        /// <summary>
        /// Read from CompanySetup on every access, so the value follows the session rather than
        /// being cached.
        /// </summary>
        public static bool IsChainInstallation => CompanySetup.IsChain;

        /// <summary>
        /// Null either when no setup instance exists or when the session has no department.
        /// </summary>
        public static Guid? Id => CompanySetup.INSTANCE?.Department?.Id;
    }

    // Creates a supplier through the BackOffice SDK of the open session.
    //
    // Everything sits behind ISyrveUserGateway.
    internal sealed class SdkSupplierRoute : InvoiceAI.Application.Importing.ISupplierCreationRoute
    {
        // Bounds the journalled detail. An exception message is server-controlled and
        // may run to kilobytes; a one-line journal entry has no use for it.
        private const int MaxDetailLength = 200;

        private readonly ISyrveUserGateway _users;

        public SdkSupplierRoute(ISyrveUserGateway users)
        {
            // Fails at construction so a missing gateway cannot show up later as a declined route.
            _users = users ?? throw new ArgumentNullException(nameof(users));
        }

        public InvoiceAI.Application.Importing.SupplierCreationRouteKind Kind =>
            InvoiceAI.Application.Importing.SupplierCreationRouteKind.BackOfficeSdk;

        public Task<InvoiceAI.Application.Importing.RouteAttempt> AttemptAsync(
            InvoiceAI.Application.Importing.SupplierDraft draft)
        {
            SyrveUserCreation result;
            try
            {
                // A fresh GUID per attempt means a retry through this route asks for a new
                // supplier, not the same one again.
                result = _users.CreateSupplier(Guid.NewGuid(), draft);
            }
            catch (SyrveSdkException ex) when (!ex.RequestMayHaveBeenProcessed)
            {
                // The request was not processed, so another route may try.
                return Task<InvoiceAI.Application.Importing.RouteAttempt>.FromResult(
                    InvoiceAI.Application.Importing.RouteAttempt.Unavailable(
                        InvoiceAI.Application.Importing.RouteUnavailability.FromServiceError(
                            ex.HttpStatus, ex.Detail)));
            }
            catch (SyrveSdkException ex)
            {
                // The server was reached and the outcome is not known, and a second
                // request could create a second supplier. This rethrows rather than
                // answering Unavailable: declining would make the caller try the next
                // route.
                throw new InvoiceAI.Application.Importing.SupplierCreationException(
                    InvoiceAI.Localization.Strings.Get("Supplier_SessionUnconfirmed"),
                    Kind, ex, null);
            }
            catch (Exception ex) when (!IsFatal(ex))
            {
                // Any other failure declines, so the next route can be tried.
                return Task<InvoiceAI.Application.Importing.RouteAttempt>.FromResult(
                    InvoiceAI.Application.Importing.RouteAttempt.Unavailable(
                        InvoiceAI.Application.Importing.RouteUnavailability.FromServiceError(
                            0, Describe(ex))));
            }

            // A rejection is final: throwing keeps the caller from creating the supplier through
            // another route.
            if (!result.Succeeded)
            {
                // The server answered and declined; report that rather than creating
                // somewhere else.
                throw new InvoiceAI.Application.Importing.SupplierCreationException(
                    result.RejectionMessage, Kind, null, null);
            }

            return Task<InvoiceAI.Application.Importing.RouteAttempt>.FromResult(
                InvoiceAI.Application.Importing.RouteAttempt.Created(
                    new InvoiceAI.Infrastructure.Backend.BackendClient.CreatedSupplier(
                        result.SupplierId, result.SupplierName)));
        }

        /// <summary>
        /// Only these two are allowed to propagate; every other unexpected exception is turned into
        /// Unavailable.
        /// </summary>
        private static bool IsFatal(Exception error) =>
            error is OutOfMemoryException or System.Threading.ThreadAbortException;

        private static string Describe(Exception error)
        {
            var oneLine = (error.Message ?? "")
                .Replace("\r", " ").Replace("\n", " ").Trim();
            var text = oneLine.Length == 0
                ? error.GetType().Name
                : $"{error.GetType().Name}: {oneLine}";
            // Cut to 200 characters, e.g. a 5,000-character message becomes its first 200
            // characters, type name included.
            return text.Length <= MaxDetailLength ? text : text.Substring(0, MaxDetailLength);
        }
    }
}
