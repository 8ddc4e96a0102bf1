using InvoiceAI.Domain;
using System.Collections.Generic;

namespace InvoiceAI.Application.Recognition
{
    /// <summary>
    /// The VAT rates worked out for an invoice's lines, and the lines left without one.
    /// </summary>
    internal sealed class VatRateResolution
    {
        /// <summary>
        /// Both collections hold the invoice's own line objects, and NormalizeLine looks up the
        /// rate by the line it is given.
        /// </summary>
        public VatRateResolution(
            IReadOnlyDictionary<ParsedLine, decimal> rates,
            IReadOnlyList<ParsedLine> unresolved)
        {
            Rates = rates;
            Unresolved = unresolved;
        }

        /// <summary>Rate, as a percentage, for each row the figures decide it for.</summary>
        public IReadOnlyDictionary<ParsedLine, decimal> Rates { get; }

        /// <summary>Rows with amounts that carry VAT but no rate that could be read or worked out.</summary>
        public IReadOnlyList<ParsedLine> Unresolved { get; }
    }
}
