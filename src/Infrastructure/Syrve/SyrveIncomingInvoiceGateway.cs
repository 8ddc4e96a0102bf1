/*
 * Writes incoming invoices to Syrve through its SDK services. Save checks the supplier, header
 * store and conception, and each line's product and store, against non-deleted reference entities.
 * It then obtains a document number, builds the IncomingInvoice with its items and hands it to
 * SaveDocument. AppendLines loads an existing invoice and adds items in the same way. SaveDocument
 * turns an invalid validation result into an exception and a warning into text on the returned
 * SavedIncomingInvoice, while SdkDocumentReader separately lists and loads incoming invoices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Application;
using InvoiceAI.Application.Importing;
using InvoiceAI.Domain;
using Resto.Data;

namespace InvoiceAI.Infrastructure.Syrve
{
    public sealed class SyrveIncomingInvoiceGateway : IIncomingInvoiceGateway
    {
        public SavedIncomingInvoice Save(IncomingInvoiceDraft draft)
        {
            if (draft == null) throw new ArgumentNullException(nameof(draft));

            // The supplier must be a user with the supplier flag set that is not deleted; a
            // matching id alone is not enough.
            var supplier = SyrveReferenceCatalog.LoadEntities<User>("User")
                .FirstOrDefault(user => user.Id == draft.SupplierId
                    && user.Supplier && !user.Deleted);
            if (supplier == null)
                throw new InvalidOperationException(Localization.Strings.Get("Syrve_SupplierNotFound"));
            // Deleted stores and products are left out of these lookups, so lines pointing at them
            // fail in BuildItem.
            var stores = SyrveReferenceCatalog.LoadEntities<Store>("Store")
                .Where(store => !store.Deleted)
                .ToDictionary(store => store.Id);
            var products = SyrveReferenceCatalog.LoadEntities<Product>("Product")
                .Where(product => !product.Deleted)
                .ToDictionary(product => product.Id);
            Store headerStore = null;
            // Omitting the header store id is allowed and leaves headerStore null; an id that
            // matches no active store is an error.
            if (draft.HeaderStoreId.HasValue && !stores.TryGetValue(draft.HeaderStoreId.Value, out headerStore))
                throw new InvalidOperationException(Localization.Strings.Get("Syrve_HeaderStoreNotFound"));
            Conception conception = null;
            if (draft.ConceptionId.HasValue)
            {
                conception = SyrveReferenceCatalog.LoadEntities<Conception>("Conception")
                    .FirstOrDefault(item => item.Id == draft.ConceptionId.Value && !item.Deleted);
                if (conception == null)
                    throw new InvalidOperationException(Localization.Strings.Get("Syrve_ConceptionNotFound"));
            }
            var number = ServiceClientFactory.DocumentService.GetNextDocumentNumber(DocumentType.INCOMING_INVOICE)
                .CallSync();
            if (string.IsNullOrWhiteSpace(number))
            {
                // В сетевой установке нумерация входящих может быть не настроена на этом
                // рабочем месте, и SDK отдаёт пустую строку — тогда номер формируется локально.
                // Вне сети пустой номер означает ошибку настройки.
                if (!CurrentDepartment.IsChainInstallation)
                    throw new InvalidOperationException(
                        Localization.Strings.Get("Syrve_DocumentNumberingNotConfigured"));
                number = BuildChainFallbackDocumentNumber();
            }
            // Status is PROCESSED when the draft asks to post immediately and NEW otherwise; the
            // draft's invoice number fills both the IncomingDocumentNumber and Invoice fields.
            var invoice = new IncomingInvoice(
                Guid.NewGuid(),
                draft.InvoiceDate,
                draft.PostImmediately ? DocumentStatus.PROCESSED : DocumentStatus.NEW,
                number,
                supplier,
                headerStore)
            {
                IncomingDocumentNumber = draft.InvoiceNumber,
                Invoice = draft.InvoiceNumber,
                DueDate = draft.DueDate,
                Conception = conception
            };
            // Only the calendar date of InvoiceDate goes into both incoming-date fields, dropping
            // any time of day.
            invoice.DateIncoming = draft.InvoiceDate.Date;
            invoice.IncomingDate = draft.InvoiceDate.Date;
            // Without a header store, both store fields are cleared after construction, leaving
            // the store to each line's own Store value.
            if (!draft.HeaderStoreId.HasValue)
            {
                invoice.DocStore = null;
                invoice.DefaultStore = null;
            }
            foreach (var line in draft.Lines)
            {
                // Line numbers start at 1 and follow the running item count, so three draft lines
                // get 1, 2 and 3.
                invoice.Items.Add(BuildItem(line, invoice, products, stores, invoice.Items.Count + 1));
            }
            return SaveDocument(invoice, Localization.Strings.Get("Syrve_InvoiceRejectedNoReason"));
        }

        /// <summary>
        /// Добавляет строки к уже существующей накладной без повторной нумерации.
        /// Имеющиеся строки документа остаются как есть.
        /// </summary>
        public SavedIncomingInvoice AppendLines(
            Guid documentId,
            IReadOnlyList<IncomingInvoiceDraftLine> lines)
        {
            // Null or empty input is rejected before any SDK call.
            if (lines == null || lines.Count == 0)
                throw new ArgumentException(
                    Localization.Strings.Get("Syrve_NoLinesToAppend"), nameof(lines));
            var invoice = ServiceClientFactory.DocumentService
                .GetDocument(DocumentType.INCOMING_INVOICE, documentId)
                .CallSync() as IncomingInvoice;
            // A missing document and one that isn't an IncomingInvoice both end here, because the
            // as-cast yields null.
            if (invoice == null)
                throw new InvalidOperationException(
                    Localization.Strings.Get("Syrve_InvoiceNotFoundMaybeDeleted"));
            var stores = SyrveReferenceCatalog.LoadEntities<Store>("Store")
                .Where(store => !store.Deleted)
                .ToDictionary(store => store.Id);
            var products = SyrveReferenceCatalog.LoadEntities<Product>("Product")
                .Where(product => !product.Deleted)
                .ToDictionary(product => product.Id);
            foreach (var line in lines)
            {
                // Numbering continues after the existing items: with 3 lines already on the
                // document, the appended ones become 4, 5 and so on.
                invoice.Items.Add(BuildItem(
                    line, invoice, products, stores, invoice.Items.Count + 1));
            }
            return SaveDocument(invoice, Localization.Strings.Get("Syrve_InvoiceUpdateRejectedNoReason"));
        }

        /// <summary>Номер входящей накладной, когда SDK его не выдал (нумератор на этом
        /// рабочем месте не настроен). Строится из текущего времени с префиксом «IA-».</summary>
        private static string BuildChainFallbackDocumentNumber()
        {
            // UTC time to the millisecond gives 17 digits after the prefix, ordered from year
            // through millisecond.
            return "IA-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
        }

        internal static IncomingInvoiceItem BuildItem(
            IncomingInvoiceDraftLine line,
            IncomingInvoice invoice,
            Dictionary<Guid, Product> products,
            Dictionary<Guid, Store> stores,
            int num)
        {
            // Products and stores are checked against the active lookups built by the caller, so a
            // line whose entity has since been deleted fails here with a user-facing message.
            if (!products.TryGetValue(line.ProductId, out var product))
                throw new InvalidOperationException(
                    Localization.Strings.Get("Syrve_ProductNoLongerActive"));
            Store itemStore = null;
            if (line.StoreId.HasValue &&
                !stores.TryGetValue(line.StoreId.Value, out itemStore))
                throw new InvalidOperationException(
                    Localization.Strings.Get("Syrve_StoreNoLongerActive"));
            // The constructor takes the VAT-exclusive price, while Price and Sum take the
            // VAT-inclusive values; the draft quantity fills both the constructor amount and
            // ActualAmount.
            var item = new IncomingInvoiceItem(
                line.ItemId,
                product,
                line.Quantity,
                invoice,
                line.PriceWithoutVat)
            {
                Num = num,
                ActualAmount = line.Quantity,
                Price = line.PriceWithVat,
                Sum = line.TotalWithVat,
                NdsPercent = line.VatRate,
                Store = itemStore,
                ContainerId = line.ContainerId,
                SupCode = line.SupplierCode,
                SupProductName = line.SupplierProductName,
            };
            return item;
        }

        private static SavedIncomingInvoice SaveDocument(
            IncomingInvoice invoice,
            string rejectionFallback)
        {
            var warnings = new List<ValidationWarning>();
            var result = ServiceClientFactory.DocumentService
                .SaveOrUpdateDocumentWithValidation(invoice, warnings)
                .CallSync();
            // ErrorMessage is preferred, with AdditionalInfo used when it is blank, and
            // rejectionFallback is passed to UserFacingError.Describe as the fallback text.
            if (!result.Valid)
                throw new InvalidOperationException(UserFacingError.Describe(
                    string.IsNullOrWhiteSpace(result.ErrorMessage)
                        ? result.AdditionalInfo : result.ErrorMessage,
                    rejectionFallback));
            // A warning does not stop the save: its text, from StatusText or else AdditionalInfo,
            // is returned to the caller, and an empty string means there was no warning.
            var warning = result.Warning
                ? UserFacingError.Describe(string.IsNullOrWhiteSpace(result.StatusText)
                    ? result.AdditionalInfo : result.StatusText,
                    Localization.Strings.Get("Syrve_ValidationWarningNoText"))
                : "";
            // The item count covers every item on the document, including lines that existed
            // before AppendLines, and the number is the one reported back by the save.
            return new SavedIncomingInvoice(
                invoice.Id, invoice.Items.Count, warning, result.DocumentNumber);
        }
    }

    /// <summary>
    /// Чтение входящих накладных через SDK.
    /// </summary>
    internal sealed class SdkDocumentReader : ISyrveDocumentReader
    {
        /// <summary>
        /// Returns summary records of incoming invoices between from and to whose status is in
        /// statuses.
        /// </summary>
        public System.Collections.Generic.IList<InvoiceDocumentSimpleListRecord> ListIncomingInvoices(
            DateTime from, DateTime to, System.Collections.Generic.ICollection<DocumentStatus> statuses)
        {
            return ServiceClientFactory.DocumentService.GetInvoiceDocumentSimpleRecords(
                from, to, DocumentType.INCOMING_INVOICE, statuses, null, true).CallSync();
        }

        public System.Collections.Generic.IList<AbstractDocument> ReadIncomingInvoices(
            System.Collections.Generic.List<Guid> ids)
        {
            // Loads the full documents for the given ids in one call.
            return ServiceClientFactory.DocumentService.GetDocuments(
                DocumentType.INCOMING_INVOICE, ids).CallSync();
        }
    }
}
