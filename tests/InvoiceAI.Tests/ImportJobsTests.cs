/*
 * Drives the invoice import tab end to end. Each test builds a sandbox and hosts an
 * InvoiceImportControl. It then feeds the control generated PDFs or reopened invoices and checks
 * the result by reading private fields and the status label through reflection. Async handlers are
 * started through Run, which pumps the UI until their task completes and answers every modal form
 * with a callback, usually pressing a button by its caption via Press. Pdf and Write make input
 * files inside the sandbox root, and Ocr builds a recognition service from the current company's
 * settings. The supplier tests set the static RestApiClient session, so that value must be reset
 * before the test leaves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using InvoiceAI.Application;
using InvoiceAI.Application.Importing;
using InvoiceAI.Application.Matching;
using InvoiceAI.Application.Recognition;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Diagnostics;
using InvoiceAI.Infrastructure.History;
using InvoiceAI.Infrastructure.Licensing;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Localization;
using InvoiceAI.Presentation.Import;
using Resto.BackApi.Core.RestApi;
using Resto.Stubs;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace InvoiceAI.Tests
{
    /// <summary>
    /// The import tab's file, recognition, catalogue, queue, history, save and supplier jobs, run
    /// through the control and the classes it joins, against the stand-ins.
    /// </summary>
    public class ImportJobsTests
    {
        /// <summary>
        /// One statement per line in the layout Pdf writes; item lines are pipe-separated as name,
        /// quantity, unit, price without VAT and VAT rate. Traced through OCR, 12 × 2.50 = 30, 50 ×
        /// 0.60 = 30 and 2 × 9 = 18 (the comma price reads as 9) make 78 before VAT, 7.8 VAT at 10
        /// percent and 85.8 in all, which disagrees with the printed 118.25. The last line has a
        /// non-numeric quantity and must end up among the skipped lines.
        /// </summary>
        private static readonly string[] FreshFarmInvoice =
        {
            "Supplier: Fresh Farm Produce", "Invoice: FF-3001", "Date: 2025-01-10", "Due: 2025-01-24", "Currency: EUR",
            "Total: 118.25", "Tomatoes | 12 | kg | 2.50 | 10 | FF-TOM", "Potatoes | 50 | kg | 0.60 | 10",
            "Dragon fruit | 2 | kg | 9,00 | 10", "Totally broken line | x | kg",
        };

        /// <summary>
        /// Base64 text decoded with Convert.FromBase64String and written as scan.png, the non-PDF
        /// file the queue must accept and the tab must show without the PDF hint.
        /// </summary>
        private const string TinyPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==";

        /// <summary>A PDF in the README's layout: one statement per line.</summary>
        internal static byte[] Pdf(params string[] lines)
        {
            // Builds a fresh single-page document each call, so every test gets its own bytes.
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            var page = builder.AddPage(PageSize.A4);
            // Line i is placed at x 40 and y = 800 - 16 * i in size 10: the first at 800, the
            // fourth at 752, the tenth at 656, so FreshFarmInvoice fits well within one A4 page.
            for (var i = 0; i < lines.Length; i++)
                page.AddText(lines[i], 10, new UglyToad.PdfPig.Core.PdfPoint(40, 800 - 16 * i), font);
            return builder.Build();
        }

        /// <summary>
        /// Writes into the sandbox root, overwriting any file of that name, and returns the full
        /// path that is handed to the control.
        /// </summary>
        internal static string Write(PluginSandbox sandbox, string name, byte[] content)
        {
            var path = Path.Combine(sandbox.Root, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// Reads the Text of the private _status label, where every handler in these tests leaves
        /// its outcome message.
        /// </summary>
        internal static string Status(InvoiceImportControl control) => Ui.Field<LabelControl>(control, "_status").Text;

        /// <summary>
        /// Writes a private instance field by reflection; GetField returns null for a wrong name,
        /// so a misspelt field fails with NullReferenceException rather than doing nothing.
        /// </summary>
        internal static void Set(object owner, string name, object value) =>
            owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(owner, value);

        /// <summary>Runs an async handler of the control to its end, answering what it asks.</summary>
        internal static string[] Run(InvoiceImportControl control, string method, Action<Form> answer) =>
            Ui.AnswerDialogs(() =>
            {
                // The handler is invoked by reflection and must return a Task, or the cast throws.
                // AnswerDialogs hands each modal form to answer and returns the captions of the
                // forms shown, which the tests compare.
                var task = (Task)Ui.Call(control, method);
                // Pumps the message loop so the handler's continuations and dialogs run on this
                // thread, stopping once the task completes or the 20000 limit given to PumpUntil
                // runs out.
                Ui.PumpUntil(() => task.IsCompleted, 20000);
            }, answer);

        /// <summary>Presses the button of a modal form or message box that shows that text.</summary>
        internal static void Press(Form form, string text)
        {
            // Flattens the form's whole control tree depth-first, so buttons nested inside panels
            // are found too.
            IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
            // Compares with '&' removed, so a caption such as "&Yes" matches "Yes"; First throws
            // when no button shows the text, which fails the test.
            var button = All(form).OfType<IButtonControl>().Cast<Control>().First(item => item.Text.Replace("&", "") == text);
            ((IButtonControl)button).PerformClick();
        }

        /// <summary>
        /// Lower-case hex of the SHA-1 of the UTF-8 text, 40 characters, the form in which the
        /// session auth data below carries its password hash.
        /// </summary>
        private static string Sha1(string text)
        {
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
                return string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// A null apiKey falls back to the organisation key from settings, while any other value
        /// replaces it, which the refused-key case relies on. The 50 ms span is passed to the
        /// service unchanged.
        /// </summary>
        private static OcrRecognitionService Ocr(string apiKey = null)
        {
            var settings = InvoiceSettings.Load(CurrentCompany.Id);
            return new OcrRecognitionService(new BackendClient(settings.BackendBaseUrl, apiKey ?? settings.OrganizationApiKey),
                settings.OrganizationId, TimeSpan.FromMilliseconds(50));
        }

        [Fact]
        public void ChosenFilesQueueOneAfterAnotherResumeAfterRestartAndClear()
        {
            // Covers queueing with restart resume, then clearing, then deferral on a bare queue
            // file.
            using (var sandbox = new PluginSandbox())
            {
                var pdf = Write(sandbox, "ff-3001.pdf", Pdf(FreshFarmInvoice));
                var png = Write(sandbox, "scan.png", Convert.FromBase64String(TinyPng));
                var text = Write(sandbox, "notes.txt", Encoding.ASCII.GetBytes("not an invoice"));
                var control = new InvoiceImportControl();
                using (Ui.Host(control))
                {
                    control.RefreshForTabSelected();
                    var recognize = Ui.Field<SimpleButton>(control, "_recognizeButton");
                    var queueButton = Ui.Field<SimpleButton>(control, "_queueButton");
                    // Before any file is chosen there is nothing to recognise, so the button
                    // starts disabled.
                    Assert.False(recognize.Enabled);
                    // What the drop handler and the file dialog hand on: a text file and a missing one are left out.
                    Ui.Call(control, "QueueFiles", new[] { pdf, png, text, Path.Combine(sandbox.Root, "gone.pdf") } as IEnumerable<string>);
                    // The first accepted file opens at once and only the PNG waits, hence the
                    // status counting 2 added files while the queue button counts 1.
                    Assert.Equal(pdf, Ui.Field<TextEdit>(control, "_filePath").Text);
                    Assert.Equal(Strings.Format("Queue_FilesAdded", 2), Status(control));
                    Assert.True(recognize.Enabled);
                    Assert.True(queueButton.Visible);
                    Assert.Equal(Strings.Format("Import_QueueButtonFormat", 1), queueButton.Text);
                    Assert.Equal(Strings.Get("Preview_PdfReady"), Ui.Field<LabelControl>(control, "_previewHint").Text);
                    // Both accepted files get a history entry as soon as they are queued, before
                    // any recognition.
                    Assert.Equal(2, Ui.Field<InvoiceHistoryStore>(control, "_history").List().Count());
                    // Recognised past the licence gate, as RecognizeAsync records it.
                    Ui.Field<InvoiceImportQueue>(control, "_importQueue").RecordActiveRecognition(ImportSaveTests.Invoice(("Tomatoes", 12m, 2.5m)));
                }

                // After a restart the unfinished invoice comes back, bound.
                control = new InvoiceImportControl();
                // The new control is given no file; the invoice it binds can only come from the
                // queue state the first control recorded.
                using (Ui.Host(control))
                {
                    // Resuming finishes after hosting, not during construction, hence waiting
                    // until _invoice is set.
                    Ui.PumpUntil(() => Ui.Field<ParsedInvoice>(control, "_invoice") != null);
                    Assert.Equal(Strings.Get("Queue_ResumedRecognized"), Status(control));
                    Assert.Equal("Tomatoes", Ui.Field<System.ComponentModel.BindingList<ParsedLine>>(control, "_lines").Single().MatchedProductName);

                    // Clearing asks before dropping the unsaved invoice, then opens the next file: the image is shown.
                    var asked = Ui.AnswerDialogs(() => Ui.Call(control, "ClearCurrentInvoice"), form => Press(form, "Yes"));
                    // Exactly one confirmation is shown; answering Yes drops the unsaved invoice
                    // and the queue opens the PNG next.
                    Assert.Equal(new[] { Strings.Get("Clear_ConfirmTitle") }, asked);
                    Assert.Equal(png, Ui.Field<TextEdit>(control, "_filePath").Text);
                    // An image gets no PDF hint, and with nothing left waiting the queue button
                    // hides.
                    Assert.False(Ui.Field<LabelControl>(control, "_previewHint").Visible);
                    Assert.False(Ui.Field<SimpleButton>(control, "_queueButton").Visible);

                    // With no file waiting, this clear leaves the tab empty: no path, and
                    // Recognize disabled until a file is chosen again.
                    Ui.Call(control, "ClearCurrentInvoice");
                    Assert.Equal("", Ui.Field<TextEdit>(control, "_filePath").Text);
                    Assert.False(Ui.Field<SimpleButton>(control, "_recognizeButton").Enabled);
                    Assert.Equal(Strings.Get("Import_Cleared"), Status(control));
                }

                // A file put back while it is being read waits again, so the queue can start it later.
                var queue = new InvoiceImportQueue(Path.Combine(sandbox.Root, "deferred.queue"));
                // A separate queue file, so this part is independent of the control's own queue.
                queue.Enqueue(new[] { pdf });
                Assert.True(queue.TryStartNext(out _));
                queue.RecordActiveRecognitionStarted();
                // Deferring after recognition has started puts the file back among the waiting
                // ones instead of dropping it, so the next start hands back the same path.
                queue.DeferActive();
                Assert.True(queue.TryStartNext(out var again));
                Assert.Equal(pdf, again);
            }
        }

        [Fact]
        public void RecognizeStopsAtActivationAndAtTheRefusedLicenceAndSaysWhy()
        {
            // Recognition is tried twice: first with no backend, then with a backend whose licence
            // for the organisation is refused.
            using (var sandbox = new PluginSandbox())
            {
                var control = new InvoiceImportControl();
                using (Ui.Host(control))
                {
                    Ui.Call(control, "QueueFiles", new[] { Write(sandbox, "ff.pdf", Pdf(FreshFarmInvoice)) } as IEnumerable<string>);
                    // No backend runs yet, so recognition stops at the activation check; any
                    // dialog that appears is just closed.
                    Run(control, "RecognizeAsync", form => form.Close());
                    Assert.Equal(Strings.Get("Activation_NotActivated"), Status(control));

                    using (sandbox.StartBackend())
                    {
                        Run(control, "RecognizeAsync", form => form.Close());
                        // The backend's licence state refuses OCR, so the handler stops and puts
                        // the backend's reason into the status.
                        Assert.False(LicenseAccessPolicy.AllowsOcr(LicenseMonitor.Current));
                        Assert.Equal("the licence of Test org is not active", Status(control));
                        // The gate comes before anything is sent or recorded.
                        Assert.Equal(InvoiceHistoryStatus.Uploaded, Ui.Field<InvoiceHistoryStore>(control, "_history").List().Single().Status);
                        // The button comes back enabled, so the operator can try again after the
                        // licence changes.
                        Assert.True(Ui.Field<SimpleButton>(control, "_recognizeButton").Enabled);
                    }
                }
            }
        }

        [Fact]
        public void OcrPastTheGateReadsTheInvoiceAndTheTabBindsIt()
        {
            using (var sandbox = new PluginSandbox())
            using (sandbox.StartBackend())
            {
                // A full round trip through the backend; job.Result is then mapped into the domain
                // invoice.
                var job = Ocr().RecognizeAsync(Pdf(FreshFarmInvoice), "ff.pdf", "application/pdf", CancellationToken.None).GetAwaiter().GetResult();
                var invoice = new InvoiceResultMapper().Map(job.Result);
                Assert.Equal(("Fresh Farm Produce", "FF-3001", new DateTime(2025, 1, 10), new DateTime(2025, 1, 24), "EUR"),
                    (invoice.Supplier, invoice.InvoiceNumber, invoice.InvoiceDate, invoice.DueDate, invoice.Currency));
                Assert.Equal(new[] { "Tomatoes", "Potatoes", "Dragon fruit" }, invoice.Items.Select(line => line.Name));
                // Dragon fruit at 9 without VAT and 10 percent gives 9.9 with VAT, and 2 × 9.9 =
                // 19.8 for the line.
                Assert.Equal((9m, 9.9m, 19.8m, 10m), (invoice.Items[2].UnitPriceWithoutVat, invoice.Items[2].UnitPriceWithVat, invoice.Items[2].TotalWithVat, invoice.Items[2].VatRate));
                Assert.Equal((78m, 7.8m, 85.8m), (invoice.TotalWithoutVat, invoice.VatAmount, invoice.TotalWithVat));
                Assert.Equal(new[] { "Totally broken line | x | kg" }, invoice.SkippedLines);
                // The mapper keeps the sum of the lines and records the printed total it disagreed
                // with as a correction.
                Assert.Contains("Total: printed 118.25, the lines add up to 85.80", invoice.Corrections);

                // A file the backend cannot read ends the job as failed, in words the operator can read.
                var failure = Assert.Throws<InvalidOperationException>(() => Ocr().RecognizeAsync(Encoding.ASCII.GetBytes("plain text"),
                    "x.pdf", "application/pdf", CancellationToken.None).GetAwaiter().GetResult());
                // Describe returns the backend's own reason here, not the fallback text.
                Assert.Equal("The file is not a PDF", UserFacingError.Describe(failure, Strings.Get("Recognize_FailedFallback")));
                // A key the backend does not know reads as revoked access.
                var refused = Assert.Throws<BackendException>(() => Ocr("key-unknown").RecognizeAsync(Pdf(FreshFarmInvoice),
                    "x.pdf", "application/pdf", CancellationToken.None).GetAwaiter().GetResult());
                // Only the message string reaches the private static describer, and the
                // unknown-key message maps to the access-revoked text.
                Assert.Equal(Strings.Get("Recognize_AccessRevoked"), typeof(InvoiceImportControl)
                    .GetMethod("DescribeRecognitionFailure", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { refused.Message }));

                // Opens the mapped invoice in a hosted control; host must be disposed to tear the
                // control down.
                var control = ImportSaveTests.OpenInvoice(invoice, out var host);
                using (host)
                {
                    Assert.Equal("Fresh Farm Produce", Ui.Field<ComboBoxEdit>(control, "_syrveSupplier").Text);
                    // Binding fills MatchedProductName on the invoice's own lines; only the first
                    // two are expected to match a product.
                    Assert.Equal(new[] { "Tomatoes", "Potatoes" }, invoice.Items.Take(2).Select(line => line.MatchedProductName));
                    // Corrections and skipped lines both end up in the warnings memo.
                    Assert.Contains("Total: printed 118.25", Ui.Field<MemoEdit>(control, "_warnings").Text);
                    Assert.Contains("Totally broken line", Ui.Field<MemoEdit>(control, "_warnings").Text);
                }
            }
        }

        [Fact]
        public void CatalogueLoadsReloadsWhenStaleAndFollowsTheCompany()
        {
            using (new PluginSandbox())
            {
                var control = new InvoiceImportControl();
                using (Ui.Host(control))
                {
                    // The first selection loads the catalogue and returns true; the summary counts
                    // are those the back-office data yields.
                    Assert.True(control.RefreshForTabSelected());
                    Assert.Equal(Strings.Format("Catalog_UpdatedSummary", 17, 4, 2), Status(control));
                    var matcher = Ui.Field<NomenclatureMatcher>(control, "_matcher");

                    // A product the back office gains is seen once the catalogue is older than 15 minutes.
                    var creator = new SyrveProductCreator();
                    var options = creator.LoadOptions(CatalogProductTypes.Goods);
                    creator.Create("Basil", options.Groups[0], options.Units[0], options.Types[0]);
                    // The catalogue was just loaded, so it is not stale and the new product stays
                    // unseen.
                    Ui.Call(control, "RefreshCatalogIfStale");
                    Assert.DoesNotContain(matcher.Products, product => product.Name == "Basil");
                    // Backdates the load time by 16 minutes, past the 15-minute limit, so the next
                    // check reloads.
                    Set(control, "_catalogUpdatedAtUtc", (DateTime?)DateTime.UtcNow.AddMinutes(-16));
                    Ui.Call(control, "RefreshCatalogIfStale");
                    Assert.Contains(matcher.Products, product => product.Name == "Basil");
                    Assert.StartsWith(Strings.Get("Catalog_AutoPrefix"), Status(control));

                    // The back office opens another company: the timer asks before dropping the open invoice.
                    Ui.Call(control, "BindInvoice", ImportSaveTests.Invoice(("Tomatoes", 1m, 2m)));
                    var pier = BackOfficeData.Companies.Single(company => company.NameLocal == "Pier Kiosk Ltd");
                    BackOfficeData.SwitchCompany(pier.Id);
                    // The open invoice is unsaved, so a company switch asks first; No keeps the
                    // invoice and returns false.
                    Ui.AnswerDialogs(() => Assert.False((bool)Ui.Call(control, "ApplyCompanyScopeIfChanged")), form => Press(form, "No"));
                    Assert.NotNull(Ui.Field<ParsedInvoice>(control, "_invoice"));
                    // Kept on the tab's selection too: the catalogue stays the first company's.
                    Ui.AnswerDialogs(() => Assert.False(control.RefreshForTabSelected()), form => Press(form, "No"));
                    // The stores list still holds the first company's stores, since nothing was
                    // reloaded.
                    Assert.NotEqual("Kiosk store", Ui.Field<ComboBoxEdit>(control, "_headerStore").Properties.Items[0].ToString());
                    // Yes drops the invoice, records the new company id and reloads reference
                    // data, leaving the single kiosk store.
                    Ui.AnswerDialogs(() => Assert.True((bool)Ui.Call(control, "ApplyCompanyScopeIfChanged")), form => Press(form, "Yes"));
                    Assert.Null(Ui.Field<ParsedInvoice>(control, "_invoice"));
                    Assert.Equal(pier.Id.ToString(), Ui.Field<string>(control, "_lastCompanyId"));
                    var stores = Ui.Field<ComboBoxEdit>(control, "_headerStore").Properties.Items;
                    Assert.Equal((1, "Kiosk store"), (stores.Count, stores[0].ToString()));
                    // A second check with no further change returns false.
                    Assert.False((bool)Ui.Call(control, "ApplyCompanyScopeIfChanged"));
                }
            }
        }

        [Fact]
        public void HistoryReopensAPastInvoiceAndThePdfOpensOrSaysItCannot()
        {
            using (var sandbox = new PluginSandbox())
            {
                var control = new InvoiceImportControl();
                using (Ui.Host(control))
                {
                    // Loads the catalogue before queueing, as a tab selection would.
                    control.RefreshForTabSelected();
                    Ui.Call(control, "QueueFiles", new[] { Write(sandbox, "ff.pdf", Pdf(FreshFarmInvoice)) } as IEnumerable<string>);
                    var history = Ui.Field<InvoiceHistoryStore>(control, "_history");
                    // Recognised past the licence gate, as RecognizeAsync records it.
                    history.RecordRecognition(history.List().Single().Id, ImportSaveTests.Invoice(("Potatoes", 50m, 0.6m)));
                    // Clearing removes the invoice from the tab but leaves the recorded entry in
                    // history for ShowHistory to list.
                    Ui.Call(control, "ClearCurrentInvoice");

                    var shown = Ui.AnswerDialogs(() =>
                    {
                        Ui.Call(control, "ShowHistory");
                        Ui.PumpUntil(() => Ui.Field<ParsedInvoice>(control, "_invoice") != null);
                    }, form => Press(form, Strings.Get("Common_Open")));
                    Assert.Equal(new[] { Strings.Get("History_Title") }, shown);
                    Assert.Equal(Strings.Get("History_RecordOpened"), Status(control));
                    // The path field shows the file name through the history suffix format, not a
                    // path on disk.
                    Assert.Equal(Strings.Format("History_FileNameSuffix", "ff.pdf"), Ui.Field<TextEdit>(control, "_filePath").Text);
                    Assert.Equal("Potatoes", Ui.Field<System.ComponentModel.BindingList<ParsedLine>>(control, "_lines").Single().MatchedProductName);

                    // The shell opens the PDF; without a viewer (as under Mono here) the failure is told, not thrown.
                    var opened = Ui.AnswerDialogs(() => Ui.Call(control, "OpenCurrentPdf"), form => form.Close());
                    // Every message shown carries the plugin caption; another title would fail
                    // here.
                    Assert.All(opened, caption => Assert.Equal("Invoice AI", caption));
                    // Before the shell is asked, the stored PDF is written under the temp
                    // InvoiceAI preview folder with a name starting from the original's stem.
                    Assert.Contains(Directory.GetFiles(Path.Combine(Path.GetTempPath(), "InvoiceAI", "preview")), path => Path.GetFileName(path).StartsWith("ff-"));
                }
            }
        }

        [Fact]
        public void SaveIsStoppedByALineTotalAboveTheDocumentUntilTheDiscountIsAccepted()
        {
            using (new PluginSandbox())
            {
                // The document total is set to 700, below what the two lines come to, so saving
                // must first ask about a discount.
                var invoice = ImportSaveTests.Invoice(("Tomatoes", 10m, 30m), ("Potatoes", 25m, 12m));
                invoice.TotalWithVat = 700m;
                var control = ImportSaveTests.OpenInvoice(invoice, out var host);
                using (host)
                {
                    // Counts the documents opened so far, so exactly one new save can be detected.
                    var documents = BackOfficeData.OpenedInvoiceIds.Count;
                    // No declines the discount, and saving stops without creating a document.
                    var asked = Run(control, "SaveIncomingInvoiceAsync", form => Press(form, "No"));
                    Assert.Equal(new[] { Strings.Get("Discount_Title") }, asked);
                    Assert.False(Ui.Field<bool>(control, "_invoiceSaved"));

                    // Yes accepts the discount; the saved confirmation that follows is just
                    // closed.
                    asked = Run(control, "SaveIncomingInvoiceAsync", form => { if (form.Text == Strings.Get("Discount_Title")) Press(form, "Yes"); else form.Close(); });
                    Assert.Equal(new[] { Strings.Get("Discount_Title"), Strings.Get("Invoice_SavedTitle") }, asked);
                    // After accepting, the lines' totals with VAT add up exactly to the document's
                    // 700.
                    Assert.Equal(700m, Ui.Field<System.ComponentModel.BindingList<ParsedLine>>(control, "_lines").Sum(line => line.TotalWithVat));
                    Assert.Equal(documents + 1, BackOfficeData.OpenedInvoiceIds.Count);
                    // The status starts with the new document number, today's date as dd.MM.yyyy,
                    // the draft status and the count of 2 lines.
                    Assert.StartsWith(Strings.Format("Invoice_SuccessBody", "0007", DateTime.Today.ToString("dd.MM.yyyy"),
                        Strings.Get("Invoice_StatusDraftShort"), 2), Status(control));
                }
            }
        }

        [Fact]
        public void NewSupplierIsCreatedFromTheTabAndATakenNameIsRefused()
        {
            using (new PluginSandbox())
            {
                var invoice = ImportSaveTests.Invoice(("Sourdough loaf", 10m, 3.2m));
                // A supplier name the back office does not have, so the create button must show.
                invoice.Supplier = "Sunrise Bakery Ltd";
                var control = ImportSaveTests.OpenInvoice(invoice, out var host);
                using (host)
                {
                    Assert.True(Ui.Field<SimpleButton>(control, "_createSupplierButton").Visible);
                    Run(control, "CreateSupplierAsync", form =>
                    {
                        // Only the second text box is filled in; the first keeps what the dialog
                        // opens with, and the supplier combo then shows the invoice's name.
                        form.Controls.OfType<TextEdit>().ElementAt(1).Text = "77-123 456";
                        Press(form, Strings.Get("Common_Create"));
                    });
                    Assert.Equal("Sunrise Bakery Ltd", Ui.Field<ComboBoxEdit>(control, "_syrveSupplier").Text);
                    Assert.False(Ui.Field<SimpleButton>(control, "_createSupplierButton").Visible);
                    Assert.Contains("Sunrise Bakery Ltd", Status(control));

                    // A name the back office already has is refused by the first route, and said so.
                    var refusal = Run(control, "CreateSupplierAsync", form =>
                    {
                        // Only the creation dialog gets a name; the refusal message after it is
                        // just closed.
                        if (form is SupplierCreationDialog)
                        {
                            form.Controls.OfType<TextEdit>().First().Text = "dairy valley co";
                            Press(form, Strings.Get("Common_Create"));
                        }
                        else form.Close();
                    });
                    // The last form shown is the refusal, captioned with the supplier-create
                    // title.
                    Assert.Equal(Strings.Get("SupplierCreate_Title"), refusal.Last());
                    Assert.Contains("already exists", Status(control));
                    // The refusal adds nothing, so the supplier count stays at 5.
                    Assert.Equal(5, new SyrveReferenceCatalog().Load().Suppliers.Count);
                }
            }
        }

        [Fact]
        public void SupplierRoutesRunInTheSettingsOrderAndStopAtARefusal()
        {
            using (var sandbox = new PluginSandbox())
            using (var rest = new BackOffice.RestApiServer())
            using (sandbox.StartBackend())
            {
                // Settings are loaded for the current company and only the creation order is
                // changed before the routes are built.
                var settings = InvoiceSettings.Load(CurrentCompany.Id);
                settings.SupplierCreationOrder = SupplierCreationOrder.RestApiFirst;
                // RestApiFirst yields the session route, then the SDK, then the backend.
                var routes = SupplierCreationFlowFactory.BuildRoutes(settings);
                Assert.Equal(new[] { SupplierCreationRouteKind.BackOfficeSession, SupplierCreationRouteKind.BackOfficeSdk, SupplierCreationRouteKind.Backend },
                    routes.Select(route => route.Kind).ToArray());
                // Default settings start with the SDK route instead.
                Assert.Equal(SupplierCreationRouteKind.BackOfficeSdk, SupplierCreationFlowFactory.BuildRoutes(new InvoiceSettings()).First().Kind);
                // Each call builds a fresh flow over the same routes with a file audit, so results
                // never carry over between calls.
                SupplierCreationResult Create(string name) =>
                    new SupplierCreationFlow(routes, new FileSupplierCreationAudit()).CreateAsync(new SupplierDraft(name, "", "")).GetAwaiter().GetResult();
                var url = rest.Start(0);
                try
                {
                    // A password hash the session route rejects: it is recorded as skipped and the
                    // SDK route creates the supplier.
                    RestApiClient.CurrentSessionAuthData = new SessionAuthData { ServerUrl = url, Login = "admin", PasswordSha1Hash = Sha1("admin124") };
                    var created = Create("Harbour Fish");
                    Assert.Equal(SupplierCreationRouteKind.BackOfficeSdk, created.Route);
                    Assert.Equal(SupplierCreationRouteKind.BackOfficeSession, created.Skipped.Single().Route);

                    // With a hash it accepts, the session route creates the supplier itself,
                    // nothing is skipped, and the catalogue holds the returned id.
                    RestApiClient.CurrentSessionAuthData = new SessionAuthData { ServerUrl = url, Login = "admin", PasswordSha1Hash = Sha1("admin123") };
                    created = Create("Lagoon Greens");
                    Assert.Equal((SupplierCreationRouteKind.BackOfficeSession, 0), (created.Route, created.Skipped.Count));
                    Assert.Contains(new SyrveReferenceCatalog().Load().Suppliers, supplier => supplier.Id.ToString() == created.Supplier.Id && supplier.Name == "Lagoon Greens");

                    // A refusal by the session route ends the flow with an exception naming that
                    // route; no later route tries, so the count stays at 6.
                    var refused = Assert.Throws<SupplierCreationException>(() => Create("Nordic Fish Trading"));
                    Assert.Equal(SupplierCreationRouteKind.BackOfficeSession, refused.Route);
                    Assert.Equal(6, new SyrveReferenceCatalog().Load().Suppliers.Count);

                    // With no back-office session the backend, last in line, creates it.
                    RestApiClient.CurrentSessionAuthData = null;
                    // Keeps only the session and backend routes; with no session auth data the
                    // first is skipped as NoSession and the backend creates the supplier.
                    var backendOnly = new[] { routes[0], routes[2] };
                    created = new SupplierCreationFlow(backendOnly, new FileSupplierCreationAudit()).CreateAsync(new SupplierDraft("Reef Oysters", "7701", "")).GetAwaiter().GetResult();
                    Assert.Equal((SupplierCreationRouteKind.Backend, RouteUnavailabilityKind.NoSession), (created.Route, created.Skipped.Single().Reason.Kind));
                }
                finally
                {
                    // Resets the static session, so tests that run later start with none.
                    RestApiClient.CurrentSessionAuthData = null;
                }
            }
        }
    }
}
