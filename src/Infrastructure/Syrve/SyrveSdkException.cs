/*
 * Exception carrying an HTTP status, a detail text and a flag saying whether the request may have
 * been processed despite the failure. The constructor only stores these values.
 */
using System;

namespace InvoiceAI.Infrastructure.Syrve
{
    internal sealed class SyrveSdkException : Exception
    {
        public int HttpStatus { get; }
        public String Detail { get; }
        public bool RequestMayHaveBeenProcessed { get; }

        public SyrveSdkException(String message, int httpStatus, String detail, Boolean requestMayHaveBeenProcessed, Exception inner = null) : base(message, inner)
        {
            HttpStatus = httpStatus;
            Detail = detail;
            RequestMayHaveBeenProcessed = requestMayHaveBeenProcessed;
        }
    }
}
