/*
 * Creates a supplier user through the Syrve SDK users service and maps the outcome to one of three
 * results. A success is returned as the created id and local name. A validation rejection is
 * returned with the server's message. Anything else is thrown as a SyrveSdkException carrying an
 * HTTP status, a shortened detail and a boolean flag.
 */
using System;
using System.Net;
using InvoiceAI.Application.Importing;
using Resto.Data;
using Resto.Framework.Data;
using SyrveUser = Resto.Data.User;

namespace InvoiceAI.Infrastructure.Syrve
{
    internal sealed class SdkSyrveUserGateway : ISyrveUserGateway
    {
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
        private const int MaxDetailLength = 200;

        public SyrveUserCreation CreateSupplier(Guid id, SupplierDraft draft)
        {
            var user = SyrveUserFactory.CreateSupplier(id, draft, EdiSystem.EdiSystemUnspecified);
            UserWithValidationInfo response;

            try
            {
                response = ServiceClientFactory.UsersService
                    .CreateUser(new ByValue<SyrveUser>(user))
                    .CallSync(RequestTimeout);
            }
            catch (RestoServiceException error)
            {
                // Status is 0 when no HTTP response came back. The flag passed is true for 0 or
                // any 5xx status and false for 4xx.
                var status = HttpStatusOf(error);
                throw new SyrveSdkException(
                    error.Message,
                    status,
                    DetailOf(error),
                    status == 0 || status >= 500,
                    error);
            }

            var validation = response?.ValidationInfo;
            // A validation failure is a normal result, not an exception. A null ValidationInfo
            // counts as passing.
            if (validation != null && validation.Type != UserValidationType.Valid)
            {
                return SyrveUserCreation.Rejected(validation.Message);
            }

            var created = response?.User;
            // An empty Guid counts the same as a missing user and uses status 0 with the flag
            // true.
            if (created == null || created.Id == Guid.Empty)
            {
                throw new SyrveSdkException(
                    "Syrve returned no user.",
                    0,
                    "EmptyResponse",
                    true,
                    null);
            }

            return SyrveUserCreation.Created(created.Id.ToString(), created.NameLocal);
        }

        private static int HttpStatusOf(Exception error)
        {
            var webError = error.InnerException as WebException;
            // A status is read only when the inner exception is a WebException holding an
            // HttpWebResponse; any other case gives 0.
            return (webError?.Response as HttpWebResponse) is { } response
                ? (int)response.StatusCode
                : 0;
        }

        /// <summary>
        /// The server's answer, not the exception type.
        /// </summary>
        private static string DetailOf(RestoServiceException error)
        {
            if (error is RestoServiceConnectionException connection)
            {
                return connection.Result.ToString();
            }

            // Line breaks become spaces so the detail stays on one line. A 350-character message
            // is cut to its first 200 characters.
            var message = (error.Message ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return message.Length <= MaxDetailLength ? message : message.Substring(0, MaxDetailLength);
        }
    }
}
