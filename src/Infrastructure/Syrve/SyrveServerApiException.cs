using System;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// Outcome of an interaction with Syrve's own Server API that did not complete successfully.
    /// </summary>
    internal sealed class SyrveServerApiException : Exception
    {
        /// <summary>
        /// 0 when no HTTP response came back, because the server was unreachable or the request
        /// timed out.
        /// </summary>
        public int StatusCode { get; }
        /// <summary>
        /// The response body, at most 250 characters. Null for transport failures and for an empty
        /// session key.
        /// </summary>
        public string Detail { get; }

        /// <summary>True when the failure happened while logging in.</summary>
        public bool DuringLogin { get; }

        public SyrveServerApiException(string message, int statusCode, string detail, bool duringLogin,
            Exception inner = null) : base(message, inner)
        {
            StatusCode = statusCode;
            Detail = detail;
            DuringLogin = duringLogin;
        }

        /// <summary>
        /// True when the failure happened during login or the server answered 401 or 404.
        /// </summary>
        public bool IsUnavailable => DuringLogin || StatusCode == 401 || StatusCode == 404;
    }
}
