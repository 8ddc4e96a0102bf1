using System;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Matching
{
    /// <summary>
    /// Matches one invoice line for the supplier chosen on the form, or for none when
    /// <paramref name="supplierId"/> is null.
    /// </summary>
    public interface ILineMatcher
    {
        void Match(ParsedLine line, Guid? supplierId);
    }
}
