/*
 * Writes incoming invoices to Syrve through its document service: Save creates a new invoice from
 * a draft, and AppendLines adds lines to an existing one. Both load the current stores and
 * products, drop deleted entries and look up every referenced id before the server save is called.
 * Save also checks the supplier and the optional header store and conception. Items are built by
 * BuildItem, and SaveDocument runs the server's validating save, turning a rejection into
 * InvalidOperationException and a warning into message text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Data;
using Strings = InvoiceAI.Localization.Strings;
using InvoiceAI.Application;
using InvoiceAI.Application.Importing;

namespace InvoiceAI.Infrastructure.Syrve
{
    public sealed class SyrveIncomingInvoiceGateway : IIncomingInvoiceGateway
    {
        public SavedIncomingInvoice Save(IncomingInvoiceDraft draft)
        {
            if (draft is null) throw new ArgumentNullException(nameof(draft));

            var suppliers = SyrveReferenceCatalog.LoadEntities<User>(nameof(User));
            // The supplier must be a user marked as a supplier and not deleted. A deleted or
            // non-supplier user counts as not found.
            var supplier = suppliers.FirstOrDefault(user =>
                user.Id == draft.SupplierId && user.Supplier && !user.Deleted);
            if (supplier is null) throw new InvalidOperationException(Strings.Get("Syrve_SupplierNotFound"));

            var stores = SyrveReferenceCatalog.LoadEntities<Store>(nameof(Store))
                .Where(store => !store.Deleted)
                .ToDictionary(store => store.Id);
            var products = SyrveReferenceCatalog.LoadEntities<Product>(nameof(Product))
                .Where(product => !product.Deleted)
                .ToDictionary(product => product.Id);

            Store? headerStore = null;
            // The header store is optional, but if the draft names one it must be an active store.
            if (draft.HeaderStoreId.HasValue && !stores.TryGetValue(draft.HeaderStoreId.Value, out headerStore))
                throw new InvalidOperationException(Strings.Get("Syrve_HeaderStoreNotFound"));
            Conception? conception = null;
            if (draft.ConceptionId.HasValue)
            {
                conception = SyrveReferenceCatalog.LoadEntities<Conception>(nameof(Conception))
                    .FirstOrDefault(item => item.Id == draft.ConceptionId.Value && !item.Deleted);
                if (conception is null) throw new InvalidOperationException(Strings.Get("Syrve_ConceptionNotFound"));
            }

            // The server assigns the document number; a blank answer is handled below.
            var number = ServiceClientFactory.DocumentService
                .GetNextDocumentNumber(DocumentType.INCOMING_INVOICE).CallSync();
            if (string.IsNullOrWhiteSpace(number))
            {
                // Chain installations may have no numbering for incoming invoices: give the
                // invoice a local number. Other installations must have numbering configured.
                if (!CurrentDepartment.IsChainInstallation)
                    throw new InvalidOperationException(Strings.Get("Syrve_DocumentNumberingNotConfigured"));
                number = BuildChainFallbackDocumentNumber();
            }
            // Drafts marked PostImmediately are created as processed and the rest as new.
            var invoice = new IncomingInvoice(Guid.NewGuid(), draft.InvoiceDate, draft.PostImmediately
                ? DocumentStatus.PROCESSED : DocumentStatus.NEW, number, supplier, headerStore);
            // The supplier's own invoice number goes into both incoming-number fields, and the
            // date without its time into both incoming-date fields.
            invoice.IncomingDocumentNumber = draft.InvoiceNumber;
            invoice.Invoice = draft.InvoiceNumber;
            invoice.DueDate = draft.DueDate;
            invoice.Conception = conception;
            invoice.DateIncoming = draft.InvoiceDate.Date;
            invoice.IncomingDate = draft.InvoiceDate.Date;
            // Without a header store, both header store fields are cleared, and the stores come
            // only from the lines.
            if (!draft.HeaderStoreId.HasValue)
            {
                invoice.DocStore = null;
                invoice.DefaultStore = null;
            }

            foreach (var line in draft.Lines)
                invoice.Items.Add(BuildItem(line, invoice, products, stores, invoice.Items.Count + 1));

            return SaveDocument(invoice, Strings.Get("Syrve_InvoiceRejectedNoReason"));
        }

        public SavedIncomingInvoice AppendLines(Guid documentId, IReadOnlyList<IncomingInvoiceDraftLine> lines)
        {
            // Null or empty input is rejected before any call to the server.
            if (lines is null || lines.Count == 0)
                throw new ArgumentException(Strings.Get("Syrve_NoLinesToAppend"), nameof(lines));

            // The result is null when the document is missing or is not an IncomingInvoice, and
            // both cases give the same error.
            var document = ServiceClientFactory.DocumentService
                .GetDocument(DocumentType.INCOMING_INVOICE, documentId).CallSync() as IncomingInvoice;
            if (document is null) throw new InvalidOperationException(Strings.Get("Syrve_InvoiceNotFoundMaybeDeleted"));
            var stores = SyrveReferenceCatalog.LoadEntities<Store>(nameof(Store))
                .Where(store => !store.Deleted)
                .ToDictionary(store => store.Id);
            var products = SyrveReferenceCatalog.LoadEntities<Product>(nameof(Product))
                .Where(product => !product.Deleted)
                .ToDictionary(product => product.Id);
            foreach (var line in lines)
                document.Items.Add(BuildItem(line, document, products, stores, document.Items.Count + 1));
            return SaveDocument(document, Strings.Get("Syrve_InvoiceUpdateRejectedNoReason"));
        }

        // Local number for chain installations: "IA-" + UTC yyyyMMddHHmmssfff.
        private static string BuildChainFallbackDocumentNumber() =>
            "IA-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");

        private static IncomingInvoiceItem BuildItem(
            IncomingInvoiceDraftLine line,
            IncomingInvoice invoice,
            Dictionary<Guid, Product> products,
            Dictionary<Guid, Store> stores,
            int num)
        {
            // Deleted products and stores were filtered out earlier, so a line that names one
            // throws here and stops the whole save.
            if (!products.TryGetValue(line.ProductId, out var product))
                throw new InvalidOperationException(Strings.Get("Syrve_ProductNoLongerActive"));
            Store? store = null;
            if (line.StoreId.HasValue && !stores.TryGetValue(line.StoreId.Value, out store))
                throw new InvalidOperationException(Strings.Get("Syrve_StoreNoLongerActive"));

            var item = new IncomingInvoiceItem(
                Guid.NewGuid(), product, line.Quantity, invoice, line.PriceWithoutVat)
            {
                Num = num,
                ActualAmount = line.Quantity,
                Price = line.PriceWithVat,
                Sum = line.TotalWithVat,
                NdsPercent = line.VatRate,
                Store = store,
                ContainerId = line.ContainerId,
                SupCode = line.SupplierCode,
                SupProductName = line.SupplierProductName
            };
            return item;
        }

        private static SavedIncomingInvoice SaveDocument(
            IncomingInvoice invoice,
            string rejectionFallback)
        {
            // The service call fills this list; it is not read afterwards.
            var warnings = new List<ValidationWarning>();
            var result = ServiceClientFactory.DocumentService
                .SaveOrUpdateDocumentWithValidation(invoice, warnings).CallSync();
            // For a rejection, ErrorMessage is used when present and AdditionalInfo otherwise,
            // with the caller's fallback text passed to UserFacingError.Describe.
            if (!result.Valid)
                throw new InvalidOperationException(UserFacingError.Describe(
                    string.IsNullOrWhiteSpace(result.ErrorMessage)
                        ? result.AdditionalInfo : result.ErrorMessage,
                    rejectionFallback));

            // A warning does not stop the save: its text, taken from StatusText or else
            // AdditionalInfo, is returned to the caller. Without a warning the message is empty.
            var message = result.Warning
                ? UserFacingError.Describe(string.IsNullOrWhiteSpace(result.StatusText)
                        ? result.AdditionalInfo : result.StatusText,
                    Strings.Get("Syrve_ValidationWarningNoText"))
                : "";
            // Returns the server's document number from the save result rather than the number set
            // when the invoice was built.
            return new SavedIncomingInvoice(
                invoice.Id, invoice.Items.Count, message, result.DocumentNumber);
        }
    }
}
