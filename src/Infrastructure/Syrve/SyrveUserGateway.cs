using System;
using System.Net;
using InvoiceAI.Application.Importing;
using Resto.Data;
using Resto.Framework.Data;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// A refusal or transport failure while the platform was being asked, kept apart from a normal return.
    /// </summary>
    internal sealed class SyrveSdkException : Exception
    {
        /// <summary>The HTTP status of the exchange, or 0 when no response came back at all.</summary>
        public int HttpStatus { get; }

        /// <summary>The platform's error code for the refusal, or the exchange's own description otherwise.</summary>
        public string Detail { get; }

        /// <summary>
        /// True when the request may already have been acted on: no response at all, or a 5xx answer.
        /// A 4xx is a refusal.
        /// </summary>
        public bool RequestMayHaveBeenProcessed { get; }

        public SyrveSdkException(string message, int httpStatus, string detail,
            bool requestMayHaveBeenProcessed, Exception inner = null) : base(message, inner)
        {
            HttpStatus = httpStatus;
            Detail = detail;
            RequestMayHaveBeenProcessed = requestMayHaveBeenProcessed;
        }
    }

    /// <summary>
    /// What Syrve sent back from <c>CreateUser</c>: the created supplier, or the validation message that
    /// rejected it.
    /// </summary>
    internal sealed class SyrveUserCreation
    {
        /// <summary>Null when Syrve refused the document and said why.</summary>
        public string SupplierId { get; }

        public string SupplierName { get; }

        /// <summary>What Syrve said against the document; null when it accepted it.</summary>
        public string RejectionMessage { get; }

        public bool Succeeded => RejectionMessage == null;

        private SyrveUserCreation(string supplierId, string supplierName, string rejectionMessage)
        {
            SupplierId = supplierId;
            SupplierName = supplierName;
            RejectionMessage = rejectionMessage;
        }

        public static SyrveUserCreation Created(string supplierId, string supplierName) =>
            new SyrveUserCreation(supplierId, supplierName, null);

        /// <summary>
        /// A missing message becomes empty, so Succeeded stays false for a refusal that came
        /// without text.
        /// </summary>
        public static SyrveUserCreation Rejected(string message) =>
            new SyrveUserCreation(null, null, message ?? "");
    }

    /// <summary>Creates suppliers through the platform's own users service.</summary>
    internal sealed class SdkSyrveUserGateway : ISyrveUserGateway
    {
        private const int MaxDetailLength = 200;

        /// <summary>
        /// Passed explicitly so a call that never answers does not wait indefinitely.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

        public SyrveUserCreation CreateSupplier(Guid id, SupplierDraft draft)
        {
            var user = SyrveUserFactory.CreateSupplier(id, draft, EdiSystem.EdiSystemUnspecified);
            UserWithValidationInfo response;
            try
            {
                response = ServiceClientFactory.UsersService.CreateUser(new ByValue<User>(user)).CallSync(RequestTimeout);
            }
            catch (RestoServiceException error)
            {
                var status = HttpStatusOf(error);
                // Status 0 (no response) or 5xx means the supplier may already exist, so a retry
                // could create it twice. A 4xx is a plain refusal.
                throw new SyrveSdkException(error.Message, status, DetailOf(error),
                    requestMayHaveBeenProcessed: status == 0 || status >= 500, inner: error);
            }

            // A null validation block is treated as acceptance and falls through to the user
            // check.
            var validation = response?.ValidationInfo;
            if (validation != null && validation.Type != UserValidationType.OK)
            {
                // A validation refusal is returned, not thrown, because it is an expected outcome
                // that carries a message for the user.
                return SyrveUserCreation.Rejected(validation.Message);
            }
            var createdUser = response?.User;
            if (createdUser == null || createdUser.Id == Guid.Empty)
            {
                // The server answered with neither a user nor a refusal, so creation is treated as
                // possibly done.
                throw new SyrveSdkException("Syrve returned no user.", 0, "EmptyResponse", requestMayHaveBeenProcessed: true);
            }
            return SyrveUserCreation.Created(createdUser.Id.ToString(), createdUser.NameLocal);
        }

        private static int HttpStatusOf(Exception error)
        {
            var webError = error.InnerException as WebException;
            // 0 unless the inner exception is a WebException carrying an HTTP response.
            return (webError?.Response as HttpWebResponse)?.StatusCode is HttpStatusCode status ? (int)status : 0;
        }

        /// <summary>
        /// The platform's result for a connection failure, otherwise the exception's message kept to one
        /// short line.
        /// </summary>
        private static string DetailOf(RestoServiceException error)
        {
            if (error is RestoServiceConnectionException connection)
            {
                // A connection failure reports the platform's result code instead of its message.
                return connection.Result.ToString();
            }
            // Line breaks become spaces and the text is cut at 200 characters, keeping Detail on
            // one short line.
            var message = (error.Message ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            return message.Length <= MaxDetailLength ? message : message.Substring(0, MaxDetailLength);
        }
    }
}
