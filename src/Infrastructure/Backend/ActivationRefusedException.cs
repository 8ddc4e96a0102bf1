/*
 * Exception that carries an activation refusal and uses the refusal's localized description as its
 * message; refusal must not be null, because Describe runs in the base constructor call.
 */
using System;

namespace InvoiceAI.Infrastructure.Backend
{
    public sealed class ActivationRefusedException : Exception
    {
        public ActivationRefusal Refusal { get; }

        public ActivationRefusedException(ActivationRefusal refusal)
            : base(refusal.Describe())
        {
            Refusal = refusal;
        }
    }
}
