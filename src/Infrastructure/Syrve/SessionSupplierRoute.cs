/*
 * Tries to create a supplier by posting a form built from the draft to the session's server API.
 * The form is sent under a freshly generated id, which is both in the URL and passed to the form
 * builder. A missing session, an empty-looking password, or an API exception flagged unavailable
 * returns Unavailable, so the caller may try another route. Any other API exception becomes a
 * SupplierCreationException. On success it reports the generated id and the draft's name without
 * reading a response.
 */
using System;
using System.Threading.Tasks;
using InvoiceAI.Application.Importing;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Localization;

namespace InvoiceAI.Infrastructure.Syrve
{
    // Creates a supplier by posting a form to employees/byId/{guid} with the
    // credentials of the current session.
    internal sealed class SessionSupplierRoute : ISupplierCreationRoute
    {
        private readonly ISyrveSessionCredentialsProvider _credentials;

        // The client factory is swappable.
        private readonly Func<SyrveSessionCredentials, SyrveServerApiClient> _clientFactory;

        public SessionSupplierRoute(
            ISyrveSessionCredentialsProvider credentials,
            Func<SyrveSessionCredentials, SyrveServerApiClient> clientFactory = null)
        {
            _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            _clientFactory = clientFactory
                ?? (session => new SyrveServerApiClient(session, null));
        }

        public SupplierCreationRouteKind Kind => SupplierCreationRouteKind.BackOfficeSession;

        public async Task<RouteAttempt> AttemptAsync(SupplierDraft draft)
        {
            // Credentials are read again on every attempt, not once at construction.
            var session = _credentials.Current();
            if (session is null)
                return RouteAttempt.Unavailable(RouteUnavailability.NoSession);

            // An empty password can never authenticate a request.
            if (session.PasswordLooksEmpty)
                return RouteAttempt.Unavailable(RouteUnavailability.EmptyPassword);

            // The same id goes into the URL, the form and the returned CreatedSupplier.
            var id = Guid.NewGuid();
            try
            {
                // The client is disposed when the block exits, including when the post throws.
                using var client = _clientFactory(session);
                await client.PostFormAsync(
                        $"employees/byId/{id}",
                        SyrveSupplierForm.Build(id, draft))
                    .ConfigureAwait(false);
            }
            catch (SyrveServerApiException ex) when (ex.IsUnavailable)
            {
                // Status 0 maps to Unreachable; any other code is passed to FromHttpStatus.
                return RouteAttempt.Unavailable(
                    ex.StatusCode == 0
                        ? RouteUnavailability.Unreachable
                        : RouteUnavailability.FromHttpStatus(ex.StatusCode));
            }
            catch (SyrveServerApiException ex)
            {
                // Throwing rather than declining keeps the caller from trying the next route.
                throw new SupplierCreationException(
                    SyrveRefusalMessages.Describe(ex), Kind, ex, null);
            }

            return RouteAttempt.Created(new BackendClient.CreatedSupplier(id.ToString(), draft.Name));
        }
    }
}
