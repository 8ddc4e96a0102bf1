/*
 * This code validates a parsed invoice and turns it into draft objects ready for saving. Build
 * checks the header and produces a whole document. BuildAppendLines produces only the lines for a
 * document that already exists. Both hand their lines to BuildLines, which gathers one error per
 * failing line instead of stopping at the first. After that, any errors are raised together as a
 * single exception. Header checks throw at once on the first failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Domain;
using AppText = InvoiceAI.Localization.Strings;

namespace InvoiceAI.Application.Importing
{
    public sealed class InvoiceDraftValidationException : Exception
    {
        public InvoiceDraftValidationException(string message) : base(message) { }
    }

    public sealed class InvoiceDraftBuilder
    {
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
            if (invoice == null) throw new InvoiceDraftValidationException(AppText.Get("Draft_NoInvoice"));
            // DateTime.MinValue counts as no date, since the parameter itself cannot be null.
            if (invoiceDate == DateTime.MinValue) throw new InvoiceDraftValidationException(AppText.Get("Draft_MissingDate"));
            if (string.IsNullOrWhiteSpace(invoice.InvoiceNumber)) throw new InvoiceDraftValidationException(AppText.Get("Draft_MissingNumber"));
            if (supplierId == Guid.Empty) throw new InvoiceDraftValidationException(AppText.Get("Draft_MissingSupplier"));
            // In single-store mode every line takes the header store, so that store must exist.
            if (singleStore && !headerStoreId.HasValue) throw new InvoiceDraftValidationException(AppText.Get("Draft_MissingHeaderStore"));
            if (invoice.Items == null || invoice.Items.Count == 0) throw new InvoiceDraftValidationException(AppText.Get("Draft_NoItems"));

            var errors = new List<string>();
            var drafts = BuildLines(
                invoice.Items,
                singleStore,
                headerStoreId,
                sendPackagingQuantities,
                errors);
            // At most eight line errors are joined by newlines into the message; any beyond that
            // are left out.
            if (errors.Count > 0)
                throw new InvoiceDraftValidationException(string.Join(Environment.NewLine, errors.Take(8)));

            return new IncomingInvoiceDraft(
                invoiceDate,
                invoice.DueDate,
                invoice.InvoiceNumber!.Trim(),
                supplierId,
                singleStore ? headerStoreId : null,
                conceptionId,
                postImmediately,
                drafts);
        }

        /// <summary>Строит черновики только позиций, добавленных в уже существующий документ.</summary>
        public IReadOnlyList<IncomingInvoiceDraftLine> BuildAppendLines(
            ParsedInvoice invoice,
            IReadOnlyList<ParsedLine> newLines,
            bool singleStore,
            Guid? headerStoreId,
            bool sendPackagingQuantities = false)
        {
            // Append only checks what the lines need; date, number and supplier belong to the
            // existing document.
            if (invoice == null) throw new InvoiceDraftValidationException(AppText.Get("Draft_NoInvoice"));
            if (singleStore && !headerStoreId.HasValue) throw new InvoiceDraftValidationException(AppText.Get("Draft_MissingHeaderStore"));
            if (newLines == null || newLines.Count == 0) throw new InvoiceDraftValidationException(AppText.Get("Draft_NoNewItems"));

            var errors = new List<string>();
            var drafts = BuildLines(
                newLines,
                singleStore,
                headerStoreId,
                sendPackagingQuantities,
                errors);
            if (errors.Count > 0)
                throw new InvoiceDraftValidationException(string.Join(Environment.NewLine, errors.Take(8)));

            return drafts;
        }

        private static List<IncomingInvoiceDraftLine> BuildLines(
            IEnumerable<ParsedLine> source,
            bool singleStore,
            Guid? headerStoreId,
            bool sendPackagingQuantities,
            List<string> errors)
        {
            var result = new List<IncomingInvoiceDraftLine>();
            foreach (var line in source)
            {
                // Тара/залог — технические строки чека, не товары; в накладную не передаются.
                if (InvoiceTotalReconciler.IsTareLike(line))
                    continue;

                // Uses the source line number when known, otherwise a generic item prefix.
                string prefix = line.SourceLineNumber is int number
                    ? AppText.Format("Common_LineNumberPrefix", number)
                    : AppText.Get("Common_ItemPrefix");

                // Checks run in order and each line reports only its first failure, so a line that
                // is not ready hides its quantity or price problems.
                if (!line.IsReady)
                    errors.Add(prefix + AppText.Get("Draft_LineNotReady"));
                else if (!line.Quantity.HasValue || line.Quantity.Value <= 0m)
                    errors.Add(prefix + AppText.Get("Draft_LineQuantityRequired"));
                else if (!line.UnitPriceWithoutVat.HasValue || !line.UnitPriceWithVat.HasValue || !line.TotalWithVat.HasValue)
                    errors.Add(prefix + AppText.Get("Draft_LineMissingPrice"));
                else
                {
                    if (!singleStore && !line.StoreId.HasValue)
                    {
                        errors.Add(prefix + AppText.Get("Draft_LineMissingStore"));
                        // The line is skipped so it is not added with no store at all.
                        continue;
                    }

                    result.Add(new IncomingInvoiceDraftLine(
                        line.MatchedProductId!.Value,
                        singleStore ? headerStoreId : line.StoreId,
                        sendPackagingQuantities ? line.PackageContainerId : null,
                        line.SupplierCode,
                        line.Name,
                        line.Quantity.Value,
                        line.UnitPriceWithoutVat.Value,
                        line.UnitPriceWithVat.Value,
                        line.TotalWithVat.Value,
                        line.VatRate ?? 0m));
                }
            }

            return result;
        }
    }
}
