/*
 * Validates a recognised invoice and turns it into an IncomingInvoiceDraft, either whole through
 * Build or, through BuildAppendLines, as only the rows added by a merge. Both public methods first
 * check fields with InvoiceSendReadiness and throw InvoiceDraftValidationException on the first
 * one that is missing. They then hand the rows to the shared BuildLines. BuildLines skips
 * tare-like rows and collects one message per unsendable row instead of stopping at the first, and
 * the caller throws once with at most eight of those messages joined by new lines.
 */
using System;
using InvoiceAI.Domain;
using System.Collections.Generic;
using System.Linq;

namespace InvoiceAI.Application.Importing
{
    /// <summary>
    /// Turns a recognised invoice into the draft document that resto should receive. When the invoice uses one store, every row gets the header store.
    /// </summary>
    public sealed class InvoiceDraftBuilder
    {
        /// <summary>
        /// Header checks run in a fixed order and each throws at once, so only the first missing
        /// header field is reported; row problems are gathered only after all header checks pass.
        /// </summary>
        public IncomingInvoiceDraft Build(
            ParsedInvoice invoice,
            DateTime invoiceDate,
            Guid supplierId,
            Guid? headerStoreId,
            Guid? conceptionId,
            bool singleStore,
            bool postImmediately,
            bool sendPackagingQuantities = false)
        {
            if (invoice == null) throw new InvoiceDraftValidationException(Localization.Strings.Get("Draft_NoInvoice"));
            if (!InvoiceSendReadiness.HasDate(invoiceDate))
                throw new InvoiceDraftValidationException(Localization.Strings.Get("Draft_MissingDate"));
            if (!InvoiceSendReadiness.HasNumber(invoice.InvoiceNumber))
                throw new InvoiceDraftValidationException(Localization.Strings.Get("Draft_MissingNumber"));
            if (!InvoiceSendReadiness.HasSupplier(supplierId))
                throw new InvoiceDraftValidationException(Localization.Strings.Get("Draft_MissingSupplier"));
            if (!InvoiceSendReadiness.HasRequiredStore(singleStore, headerStoreId))
                throw new InvoiceDraftValidationException(Localization.Strings.Get("Draft_MissingHeaderStore"));
            // HasLinesToSend ignores tare-like rows, so an invoice whose only rows look like tare
            // fails here with Draft_NoItems rather than producing an empty draft.
            if (!InvoiceSendReadiness.HasLinesToSend(invoice.Items))
                throw new InvoiceDraftValidationException(Localization.Strings.Get("Draft_NoItems"));

            var errors = new List<string>();
            var lines = BuildLines(invoice.Items, singleStore, headerStoreId, sendPackagingQuantities, errors);

            // Only the first eight row messages are joined; with twelve bad rows the exception
            // text has eight lines and the other four are not shown.
            if (errors.Count > 0) throw new InvoiceDraftValidationException(string.Join(Environment.NewLine, errors.Take(8).ToArray()));

            // The number is trimmed only here, and HasNumber has already rejected null or
            // whitespace. The header store is kept only in single-store mode; otherwise it is
            // null, because each row then carries its own store.
            return new IncomingInvoiceDraft(
                invoiceDate,
                invoice.DueDate,
                invoice.InvoiceNumber.Trim(),
                supplierId,
                singleStore ? headerStoreId : (Guid?)null,
                conceptionId,
                postImmediately,
                lines);
        }

        /// <summary>The rows added by a merge. The receipt is already sent, so only the part that is not on it goes out.</summary>
        public IReadOnlyList<IncomingInvoiceDraftLine> BuildAppendLines(
            ParsedInvoice invoice,
            IReadOnlyList<ParsedLine> newLines,
            bool singleStore,
            Guid? headerStoreId,
            bool sendPackagingQuantities = false)
        {
            // Unlike Build, no date, number or supplier is checked here; only the store rule and
            // the presence of sendable new rows are enforced.
            if (invoice == null) throw new InvoiceDraftValidationException(Localization.Strings.Get("Draft_NoInvoice"));
            if (!InvoiceSendReadiness.HasRequiredStore(singleStore, headerStoreId))
                throw new InvoiceDraftValidationException(Localization.Strings.Get("Draft_MissingHeaderStore"));
            // An empty or tare-only list of new rows is rejected with its own Draft_NoNewItems
            // message, separate from the whole-invoice case.
            if (!InvoiceSendReadiness.HasLinesToSend(newLines))
                throw new InvoiceDraftValidationException(Localization.Strings.Get("Draft_NoNewItems"));

            var errors = new List<string>();
            var lines = BuildLines(newLines, singleStore, headerStoreId, sendPackagingQuantities, errors);
            if (errors.Count > 0) throw new InvoiceDraftValidationException(string.Join(Environment.NewLine, errors.Take(8).ToArray()));
            return lines;
        }

        /// <summary>One rule for the whole document and for the part that is added later, so a row is never described differently.</summary>
        private static List<IncomingInvoiceDraftLine> BuildLines(
            IEnumerable<ParsedLine> source,
            bool singleStore,
            Guid? headerStoreId,
            bool sendPackagingQuantities,
            List<string> errors)
        {
            var lines = new List<IncomingInvoiceDraftLine>();

            // Each row passes its checks in order; the first check that fails adds one message and
            // skips the row, so a row contributes at most one error and never reaches the result.
            foreach (var x in InvoiceSendReadiness.LinesToSend(source))
            {
                // With SourceLineNumber 7 the prefix is Common_LineNumberPrefix formatted with 7;
                // a row without a source number gets the generic item prefix instead.
                var where = x.SourceLineNumber.HasValue
                    ? Localization.Strings.Format("Common_LineNumberPrefix", x.SourceLineNumber.Value)
                    : Localization.Strings.Get("Common_ItemPrefix");

                if (!x.IsReady) { errors.Add(where + Localization.Strings.Get("Draft_LineNotReady")); continue; }
                // A quantity of zero or below counts the same as a missing one.
                if (!x.Quantity.HasValue || x.Quantity.Value <= 0) { errors.Add(where + Localization.Strings.Get("Draft_LineQuantityRequired")); continue; }
                // All three prices are required, but the VAT rate is not; a missing rate becomes 0
                // in the row below.
                if (!x.UnitPriceWithoutVat.HasValue || !x.UnitPriceWithVat.HasValue || !x.TotalWithVat.HasValue)
                {
                    errors.Add(where + Localization.Strings.Get("Draft_LineMissingPrice"));
                    continue;
                }
                // Only multi-store mode needs a store on each row; in single-store mode the row's
                // own store is ignored and replaced by the header store.
                if (!singleStore && x.StoreId == null) { errors.Add(where + Localization.Strings.Get("Draft_LineMissingStore")); continue; }

                // The packaging container is passed only when sendPackagingQuantities is set,
                // otherwise null. The parsed line itself goes in as the last argument.
                lines.Add(new IncomingInvoiceDraftLine(
                    x.MatchedProductId.Value,
                    singleStore ? headerStoreId : x.StoreId,
                    sendPackagingQuantities ? x.PackageContainerId : (Guid?)null,
                    x.SupplierCode,
                    x.Name,
                    x.Quantity.Value,
                    x.UnitPriceWithoutVat.Value,
                    x.UnitPriceWithVat.Value,
                    x.TotalWithVat.Value,
                    x.VatRate ?? 0m,
                    x));
            }

            return lines;
        }
    }

    /// <summary>
    /// Raised for every validation failure in the draft builder; its message is either a single
    /// localized text or up to eight row messages on separate lines.
    /// </summary>
    public sealed class InvoiceDraftValidationException : Exception
    {
        public InvoiceDraftValidationException(string message) : base(message)
        {
        }
    }
}
