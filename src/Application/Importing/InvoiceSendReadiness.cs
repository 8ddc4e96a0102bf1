using System;
using System.Collections.Generic;
using System.Linq;

using InvoiceAI.Domain;

namespace InvoiceAI.Application.Importing
{
    /// <summary>
    /// Whether the current invoice has what an incoming document needs: a complete header
    /// and rows to send.
    /// </summary>
    public static class InvoiceSendReadiness
    {
        public static bool HasNumber(string invoiceNumber) => !string.IsNullOrWhiteSpace(invoiceNumber);

        /// <summary>An unset date (DateTime.MinValue) counts as missing.</summary>
        public static bool HasDate(DateTime invoiceDate) => invoiceDate != DateTime.MinValue;

        public static bool HasSupplier(Guid supplierId) => supplierId != Guid.Empty;

        /// <summary>
        /// The header store is required only in single-store mode. Per-row stores are checked when
        /// the draft is built.
        /// </summary>
        public static bool HasRequiredStore(bool singleStore, Guid? headerStoreId) => !singleStore || headerStoreId != null;

        /// <summary>
        /// Uses the same checks that InvoiceDraftBuilder.Build throws on, so a complete header here
        /// passes Build's header checks.
        /// </summary>
        public static bool HeaderIsComplete(
            string invoiceNumber,
            DateTime invoiceDate,
            Guid supplierId,
            bool singleStore,
            Guid? headerStoreId) =>
            HasNumber(invoiceNumber) && HasDate(invoiceDate) && HasSupplier(supplierId) && HasRequiredStore(singleStore, headerStoreId);

        /// <summary>
        /// Rows that look like tare are not sent, so they are excluded from the readiness count as well.
        /// </summary>
        public static IEnumerable<ParsedLine> LinesToSend(IEnumerable<ParsedLine> lines)
        {
            // Null input is treated as no rows.
            return (lines ?? Enumerable.Empty<ParsedLine>()).Where(line => !InvoiceTotalReconciler.IsTareLike(line));
        }

        /// <summary>At least one row that is sent.</summary>
        public static bool HasLinesToSend(IEnumerable<ParsedLine> lines)
        {
            return LinesToSend(lines).Any();
        }

        public static bool LinesAreReady(IEnumerable<ParsedLine> lines)
        {
            var toSend = LinesToSend(lines).ToList();
            // An empty list, or one holding only tare-like rows, is not ready.
            return toSend.Count > 0 && toSend.All(line => line.IsReady);
        }
    }
}
