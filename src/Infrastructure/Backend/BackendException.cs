/*
 * Plain exception type that the backend client throws for error statuses and incomplete responses,
 * carrying only a message.
 */
using System;

namespace InvoiceAI.Infrastructure.Backend
{
    public sealed class BackendException : Exception
    {
        public BackendException(string message)
            : base(message)
        {
        }
    }
}
