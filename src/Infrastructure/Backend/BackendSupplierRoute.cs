/*
 * Adapts the backend client to the importing layer's supplier-creation route. Each attempt
 * resolves a client from the factory, creates the supplier under the fixed organization and
 * reports it as created. Backend failures are rethrown as SupplierCreationException tagged with
 * this route's kind.
 */
using System;
using System.Threading.Tasks;

namespace InvoiceAI.Infrastructure.Backend
{
    internal sealed class BackendSupplierRoute : InvoiceAI.Application.Importing.ISupplierCreationRoute
    {
        private readonly Func<BackendClient> _client;
        private readonly string _organizationId;

        public BackendSupplierRoute(Func<BackendClient> client, string organizationId)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _organizationId = organizationId;
        }

        public InvoiceAI.Application.Importing.SupplierCreationRouteKind Kind =>
            InvoiceAI.Application.Importing.SupplierCreationRouteKind.Backend;

        public async Task<InvoiceAI.Application.Importing.RouteAttempt> AttemptAsync(
            InvoiceAI.Application.Importing.SupplierDraft draft)
        {
            try
            {
                // The factory runs on every attempt, not once. A blank organization ID surfaces
                // here as an ArgumentException, which is not translated because only
                // BackendException is caught.
                var created = await _client().CreateSupplierAsync(
                    _organizationId, draft.Name, draft.TaxpayerIdNumber, draft.Code).ConfigureAwait(false);
                return InvoiceAI.Application.Importing.RouteAttempt.Created(created);
            }
            catch (BackendException exception)
            {
                throw new InvoiceAI.Application.Importing.SupplierCreationException(
                    exception.Message, Kind, exception);
            }
        }
    }
}
