/*
 * Builds test invoices, opens them in the import control, and checks the control's two writes to
 * the back office: saving an incoming invoice and creating a product for a line. Invoice and
 * OpenInvoice are shared with the other import test classes. Saved documents are counted before
 * and after each save, so a second save can be shown to update the document already written
 * instead of adding another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using InvoiceAI.Domain;
using InvoiceAI.Localization;
using InvoiceAI.Presentation.Import;
using Resto.Data;
using Resto.Stubs;
using Xunit;

namespace InvoiceAI.Tests
{
    public class ImportSaveTests
    {
        /// <summary>
        /// Every figure comes from quantity and price at a fixed 20%. For example, 10 at 30 gives
        /// 300 net, 60 VAT and 360 gross, and the document gross is the sum of the line grosses.
        /// </summary>
        internal static ParsedInvoice Invoice(params (string Name, decimal Quantity, decimal Price)[] lines) => new ParsedInvoice
        {
            Supplier = "Fresh Farm Produce",
            InvoiceNumber = "FF-1001",
            InvoiceDate = DateTime.Today,
            Currency = "UAH",
            Items = lines.Select((line, index) => new ParsedLine
            {
                SourceLineNumber = index + 1,
                Name = line.Name,
                Quantity = line.Quantity,
                Unit = "kg",
                VatRate = 20m,
                UnitPriceWithoutVat = line.Price,
                UnitPriceWithVat = line.Price * 1.2m,
                TotalWithoutVat = line.Price * line.Quantity,
                VatAmount = line.Price * line.Quantity * 0.2m,
                TotalWithVat = line.Price * line.Quantity * 1.2m,
            }).ToList(),
            TotalWithVat = lines.Sum(line => line.Price * line.Quantity * 1.2m),
        };

        /// <summary>The import tab as the host shows it, with the catalogue loaded and an invoice bound.</summary>
        internal static InvoiceImportControl OpenInvoice(ParsedInvoice invoice, out Form host)
        {
            // The control is hosted first. RefreshForTabSelected must then return true before the
            // invoice is bound, and the first header store is chosen last.
            var control = new InvoiceImportControl();
            host = Ui.Host(control);
            Assert.True(control.RefreshForTabSelected());
            Ui.Call(control, "BindInvoice", invoice);
            var store = Ui.Field<ComboBoxEdit>(control, "_headerStore");
            store.SelectedIndex = 0;
            return control;
        }

        /// <summary>
        /// The date window runs from yesterday to two days ahead, which covers documents dated
        /// today in the NEW or PROCESSED status.
        /// </summary>
        private static IList<InvoiceDocumentSimpleListRecord> SavedDocuments() =>
            ServiceClientFactory.DocumentService.GetInvoiceDocumentSimpleRecords(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(2),
                DocumentType.INCOMING_INVOICE, new List<DocumentStatus> { DocumentStatus.NEW, DocumentStatus.PROCESSED }, null, true).CallSync();

        /// <summary>
        /// Any dialog raised during the save is closed unanswered.
        /// </summary>
        private static void Save(InvoiceImportControl control) =>
            ImportJobsTests.Run(control, "SaveIncomingInvoiceAsync", form => form.Close());

        [Fact]
        public void SendButtonSavesTheInvoiceAndOpensIt()
        {
            using (new PluginSandbox())
            {
                var before = SavedDocuments().Count;
                var control = OpenInvoice(Invoice(("Tomatoes", 10m, 30m), ("Potatoes", 25m, 12m)), out var host);
                using (host)
                {
                    // One save marks every line as sent, adds one document, and opens that
                    // document once.
                    Save(control);
                    var lines = Ui.Field<System.ComponentModel.BindingList<ParsedLine>>(control, "_lines");
                    Assert.All(lines, line => Assert.True(line.SentToSyrve));
                    Assert.Equal(before + 1, SavedDocuments().Count);
                    Assert.Single(BackOfficeData.OpenedInvoiceIds);

                    // A line added after the save goes to the same document at its own amount; the
                    // lines already sent keep theirs, on screen as in the back office.
                    var sent = lines.Select(line => line.TotalWithVat).ToList();
                    // The new line carries its own gross of 5 × 9.6 = 48.
                    lines.Add(new ParsedLine { Name = "Onions", Quantity = 5m, Unit = "kg", VatRate = 20m, UnitPriceWithoutVat = 8m, UnitPriceWithVat = 9.6m, TotalWithVat = 48m });
                    Ui.Call(control, "RematchLines");
                    // The discount dialog, if it appears, is answered Yes. Any other dialog is
                    // closed.
                    ImportJobsTests.Run(control, "SaveIncomingInvoiceAsync", form => { if (form.Text == Strings.Get("Discount_Title")) ImportJobsTests.Press(form, "Yes"); else form.Close(); });
                    // The document count does not change, so the second save updated the document
                    // opened earlier.
                    Assert.Equal(before + 1, SavedDocuments().Count);
                    var saved = (IncomingInvoice)ServiceClientFactory.DocumentService.GetDocument(DocumentType.INCOMING_INVOICE, BackOfficeData.OpenedInvoiceIds[0]).CallSync();
                    // The saved item sums are the earlier totals followed by 48, in line order.
                    Assert.Equal(sent.Concat(new decimal?[] { 48m }), saved.Items.Cast<IncomingInvoiceItem>().Select(item => (decimal?)item.Sum));
                    Assert.Equal(sent, lines.Take(2).Select(line => line.TotalWithVat));
                }
            }
        }

        [Fact]
        public void CreateProductButtonCreatesTheProductAndPutsItOnTheLine()
        {
            using (new PluginSandbox())
            {
                var control = OpenInvoice(Invoice(("Dragon fruit", 2m, 90m)), out var host);
                using (host)
                {
                    Ui.AnswerDialogs(() => Ui.Call(control, "CreateProductForFocusedLine"), form =>
                    {
                        if (!(form is ProductCreationDialog)) { form.Close(); return; }
                        // Every combo in the creation dialog is set to its first entry, and the
                        // first button commits the dialog. Other windows are closed.
                        foreach (var combo in form.Controls.OfType<ComboBoxEdit>()) combo.SelectedIndex = 0;
                        form.Controls.OfType<SimpleButton>().First().PerformClick();
                    });
                    var line = Ui.Field<System.ComponentModel.BindingList<ParsedLine>>(control, "_lines").Single();
                    var product = ServiceClientFactory.EntitiesService.GetEntitiesUpdate(0, new List<string> { "Product" }).CallSync()
                        .Items.Select(item => (Product)item.Entity).Single(item => item.NameLocal == "Dragon fruit");
                    // The line now points at the product created under its own name, and its
                    // channel records that the product was created new.
                    Assert.Equal(product.Id, line.MatchedProductId);
                    Assert.Equal(OperatorChoice.CreatedNew().Channel, line.OperatorChoice.Channel);
                }
            }
        }
    }
}
