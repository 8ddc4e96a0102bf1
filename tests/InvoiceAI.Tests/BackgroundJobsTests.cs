/*
 * Tests that drive the import tab and the background jobs against a sandboxed plugin and an
 * in-process backend, then check the backend's recorded state through server.Read and the plugin's
 * local stores. Each test opens a PluginSandbox and starts a backend, optionally from a JSON seed,
 * and disposes both when it ends. The helpers Save, CheckLicenceUntil and Done all pump window
 * messages until a condition holds, so UI-bound work can finish on the test thread. Invoices and
 * product names come from ImportSaveTests and the back-office seed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using InvoiceAI.Application.History;
using InvoiceAI.Application.Matching;
using InvoiceAI.Application.OrgMemory;
using InvoiceAI.Application.Reconciliation;
using InvoiceAI.Application.Workstation;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.AliasDictionary;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Feedback;
using InvoiceAI.Infrastructure.Learning;
using InvoiceAI.Infrastructure.Licensing;
using InvoiceAI.Infrastructure.OrgMemory;
using InvoiceAI.Infrastructure.Reconciliation;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Surveys;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Infrastructure.Workstation;
using InvoiceAI.Presentation.Import;
using InvoiceAI.Presentation.Surveys;
using Resto.Data;
using Resto.Stubs;
using Xunit;

namespace InvoiceAI.Tests
{
    /// <summary>
    /// The jobs that run beside the import tab against the backend stand-in: surveys, match feedback,
    /// organisation memory and history prefill, the alias dictionary, the reconciliation ledger and the
    /// workstation environment. Jobs behind the licence gate start past it with the test's own delegate.
    /// </summary>
    public class BackgroundJobsTests
    {
        /// <summary>
        /// This is an unfinished organisation object: callers append true or false and the closing
        /// brace, which sets whether match feedback is on for org-test. For example, Org + "false}"
        /// gives a complete object with feedback off. The id org-test and key key-test are the ones
        /// that FeedbackOn and the licence checks below rely on.
        /// </summary>
        private const string Org = "{\"id\":\"org-test\",\"apiKey\":\"key-test\",\"name\":\"Test org\",\"matchFeedbackEnabled\":";

        /// <summary>Presses "Send to back office" and closes whatever message the save shows.</summary>
        internal static void Save(InvoiceImportControl control) =>
            Ui.AnswerDialogs(() =>
            {
                // The save is started by name, and its task is pumped to completion inside
                // AnswerDialogs. Any message box the save raises is then closed by the second
                // delegate instead of blocking the test.
                var task = (Task)Ui.Call(control, "SaveIncomingInvoiceAsync");
                Ui.PumpUntil(() => task.IsCompleted);
            }, form => form.Close());

        /// <summary>
        /// Repeats the licence check the monitor makes until <paramref name="done"/> holds: refused, but each
        /// answer reaches the telemetry switch and the import tab's licence handler.
        /// </summary>
        internal static void CheckLicenceUntil(Func<bool> done)
        {
            // A new check starts only after the previous one has completed, so at most one licence
            // check is in flight. Meanwhile done() is tested on every pump pass, not only when a
            // check ends.
            Task check = null;
            Ui.PumpUntil(() =>
            {
                if (check == null || check.IsCompleted) check = LicenseMonitor.CheckAsync();
                return done();
            });
        }

        /// <summary>Pumps window messages until the task ends and gives its result.</summary>
        internal static T Done<T>(Task<T> task)
        {
            // Result is read only after IsCompleted, so it never blocks the thread that pumps
            // messages. A faulted task throws its AggregateException here.
            Ui.PumpUntil(() => task.IsCompleted);
            return task.Result;
        }

        /// <summary>
        /// Tests call this before saving, so that the save already sees telemetry switched on for
        /// org-test.
        /// </summary>
        private static void FeedbackOn() => CheckLicenceUntil(() => TelemetryGate.Shared.IsEnabled("org-test"));

        /// <summary>
        /// Reads every product from revision 0 and takes the one with exactly this name. Single
        /// throws when none or several match, so the name must be unique in the seed.
        /// </summary>
        private static Guid ProductId(string name) =>
            ServiceClientFactory.EntitiesService.GetEntitiesUpdate(0, new List<string> { "Product" }).CallSync()
                .Items.Select(item => (Product)item.Entity).Single(product => product.NameLocal == name).Id;

        /// <summary>
        /// Each call opens a new invoice with these lines, saves it and disposes its host form, so
        /// every call yields a separate saved document.
        /// </summary>
        private static void SaveInvoice(params (string Name, decimal Quantity, decimal Price)[] lines)
        {
            var control = ImportSaveTests.OpenInvoice(ImportSaveTests.Invoice(lines), out var host);
            using (host) Save(control);
        }

        [Fact]
        public void SurveyNamedByTheLicenceAnswerIsAnsweredOnceAndALaterOneSnoozed()
        {
            // The seed has org-test with feedback on and two surveys: s1 has an intro and a
            // required NPS question, and s2 has one optional text question.
            using (var sandbox = new PluginSandbox())
            using (var server = sandbox.StartBackend("{\"organizations\":[" + Org + "true}],\"surveys\":["
                + "{\"id\":\"s1\",\"title\":\"How is it going?\",\"intro\":\"Two short questions.\",\"questions\":[{\"id\":\"nps\",\"kind\":\"nps\",\"prompt\":\"Recommend us?\",\"required\":true}]},"
                + "{\"id\":\"s2\",\"title\":\"One more thing\",\"questions\":[{\"id\":\"t\",\"kind\":\"text\",\"prompt\":\"Anything else?\"}]}]}"))
            {
                var control = new InvoiceImportControl();
                // Titles of the survey dialogs, in the order they were shown.
                var shown = new List<string>();
                var promptBelowIntro = false;
                // The store reads its file once, so each look opens it anew.
                SurveyStateStore State() => new SurveyStateStore(SurveyStateStore.ResolvePath());
                // The host is created inside AnswerDialogs, so the dialogs raised while the tab is
                // being shown are answered by the handler below.
                Form host = null;
                Ui.AnswerDialogs(() =>
                {
                    // Showing the tab checks the licence: its answer names s1, and s2 once s1 is answered.
                    host = Ui.Host(control);
                    CheckLicenceUntil(() => State().IsSnoozed("s2", DateTime.UtcNow));
                }, form =>
                {
                    // The host form also passes through this handler, and it must stay open.
                    if (form.Controls.Contains(control)) return;
                    if (!(form is SurveyDialog)) { form.Close(); return; }
                    shown.Add(form.Text);
                    // Only the NPS survey has an "8" button, so when it is missing the dialog is
                    // s2, which is put off with Later.
                    var eight = ProblemReportJobsTests.Descendants(form).OfType<CheckButton>().FirstOrDefault(button => button.Text == "8");
                    if (eight == null) { ProblemReportJobsTests.Press(form, "Survey_Later"); return; }
                    var labels = ProblemReportJobsTests.Descendants(form).OfType<Label>().ToList();
                    // The intro label must end at or above the top of the prompt. The prompt
                    // carries " *" because its question is required.
                    promptBelowIntro = labels.Single(label => label.Text == "Two short questions.").Bottom
                                       <= labels.Single(label => label.Text == "Recommend us? *").Top;
                    eight.Checked = true;
                    ProblemReportJobsTests.Press(form, "Survey_Submit");
                });
                using (host)
                {
                    Assert.Equal(new[] { "How is it going?", "One more thing" }, shown);
                    Assert.True(promptBelowIntro);
                    // The submitted score is read from the backend's stored response, at
                    // answers[0].score.
                    Assert.Equal(8, (int)server.Read(backend => backend.Organizations[0].SurveyResponses["s1"]["answers"][0]["score"]));
                    Assert.True(State().IsAnswered("s1"));
                    // s2 is still snoozed when checked 2.9 days from now.
                    Assert.True(State().IsSnoozed("s2", DateTime.UtcNow.AddDays(2.9)));
                    // s2 was put off rather than submitted, so the backend holds no response for
                    // it.
                    Assert.False(server.Read(backend => backend.Organizations[0].SurveyResponses.ContainsKey("s2")));
                }
            }
        }

        [Fact]
        public void SaveRecordsMatchFeedbackThatTheUploaderDelivers()
        {
            using (var sandbox = new PluginSandbox())
            using (var server = sandbox.StartBackend())
            {
                FeedbackOn();
                // Two lines are saved; each one should come back as a feedback line carrying the
                // product chosen for it.
                SaveInvoice(("Tomatoes", 10m, 30m), ("Potatoes", 25m, 12m));

                // Delivery runs in the background, so the test pumps until exactly one payload has
                // reached the backend.
                Ui.PumpUntil(() => server.Read(state => state.Organizations[0].Feedback.Count) == 1);
                var payload = server.Read(state => state.Organizations[0].Feedback[0]);
                Assert.Equal("fresh farm produce", (string)payload["supplierKey"]);
                // The order of the lines is not asserted, hence the sort by name.
                Assert.Equal(new[] { "Potatoes", "Tomatoes" }, payload["lines"].Select(line => (string)line["chosen"]["name"]).OrderBy(name => name));
            }
        }

        [Fact]
        public void FeedbackSwitchedOffRecordsNeitherFeedbackNorLedger()
        {
            using (var sandbox = new PluginSandbox())
            using (var server = sandbox.StartBackend("{\"organizations\":[" + Org + "false}]}"))
            {
                // Waits until a licence answer has switched telemetry off for org-test, so the
                // save below sees the gate closed.
                CheckLicenceUntil(() => TelemetryGate.Shared.IsDisabled("org-test"));
                var control = ImportSaveTests.OpenInvoice(ImportSaveTests.Invoice(("Tomatoes", 10m, 30m)), out var host);
                using (host)
                {
                    Save(control);
                    // The control's outbox is read right after the save, before any upload could
                    // have emptied it.
                    Assert.Equal(0, Ui.Field<FeedbackOutbox>(control, "_feedbackOutbox").Count);
                }
                // The ledger directory is resolved for the current company as in the
                // reconciliation test, and it holds no entries.
                Assert.Empty(new MatchLedgerStore(MatchLedgerStore.ResolveDirectory(CurrentCompany.Id, null)).Entries());
                Assert.Empty(server.Read(state => state.Organizations[0].Feedback));
            }
        }

        [Fact]
        public void OrgMemoryPushesWhatASaveLearnedAndPullsAnotherWorkstationsEntries()
        {
            using (var sandbox = new PluginSandbox())
            using (var server = sandbox.StartBackend())
            {
                var control = ImportSaveTests.OpenInvoice(ImportSaveTests.Invoice(("Tomatoes", 10m, 30m)), out var host);
                using (host)
                {
                    Save(control);
                    // The learned supplier reaches the backend's memory for scope "" under its
                    // kind and name, joined by a newline.
                    Ui.PumpUntil(() => server.Read(state => state.Organizations[0].MemoryOf("").Rows.ContainsKey("supplier_name\nfresh farm produce")));

                    // Another workstation of the organisation learned a supplier this one has not seen.
                    var dairy = Guid.NewGuid();
                    // A separate client with the same key stands in for another workstation. It
                    // pushes a supplier entry whose value is the id in "D" format.
                    var pushed = Done(new BackendClient(server.BaseUrl, "key-test")
                        .PushOrgMemoryAsync("", "update", new[] { new MemoryEntry("supplier_name", "dairy valley co", dairy.ToString("D")) }));
                    Assert.True(pushed.Succeeded);
                    var learning = Ui.Field<InvoiceLearningStore>(control, "_learning");
                    Ui.Field<OrgMemorySync>(control, "_orgMemorySync").Wake();
                    // The lookup uses a differently cased name from the one pushed.
                    Ui.PumpUntil(() => learning.FindSupplier("Dairy Valley Co") == dairy);
                    // The store's cursor has reached the backend's last sequence, so nothing is
                    // left to pull.
                    Assert.Equal(server.Read(state => state.Organizations[0].MemoryOf("").LastSequence), learning.Cursor);
                }
            }
        }

        [Fact]
        public void HistoryPrefillRunsOnceTheServerStateIsKnownAndItsEntriesArePushed()
        {
            using (var sandbox = new PluginSandbox())
            using (var server = sandbox.StartBackend())
            {
                // Joined as ApplyCompanyScope joins them; the licence check is the test's own, past the gate.
                var companyId = CurrentCompany.Id;
                // The two jobs wake each other. Once the sync learns the server state it wakes the
                // prefill, and once the prefill's entries are adopted it wakes the sync, which
                // pushes them. prefill is declared before the sync so the sync's callback can
                // capture it; the callback reads it only when it runs.
                var learning = new InvoiceLearningStore(InvoiceLearningStore.ResolvePath(companyId, null));
                HistoryPrefill prefill = null;
                using (var sync = new OrgMemorySync(learning, BackendOrgMemoryTarget.For(() => companyId), BackoffPolicy.Standard(),
                           serverStateKnown: () => prefill.Wake()))
                using (prefill = new HistoryPrefill(learning, () => new SyrveInvoiceHistory(), () => true, adopted: () => sync.Wake()))
                {
                    // Starts the chain; the wait ends once an entry from the prefilled history has
                    // been pushed.
                    sync.Wake();
                    Ui.PumpUntil(() => server.Read(state => state.Organizations[0].MemoryOf("").Rows.Keys.Any(key => key.EndsWith(":milk 3.2 1l"))));

                    // The seed's three invoices of the last six months; the one of eight months ago is left out.
                    Assert.Equal(3, learning.Prefill.Invoices);
                    // The three included invoices carry eight lines between them.
                    Assert.Equal(8, learning.Prefill.Lines);
                    // A second run gives null.
                    Assert.Null(prefill.RunOnce());
                }
            }
        }

        [Fact]
        public void AliasDictionaryLearnedFromFeedbackIsDownloadedAndMatchesByNameKey()
        {
            // A second organisation, org-b, has aliasMode suggest and no feedback flag.
            using (var sandbox = new PluginSandbox())
            using (var server = sandbox.StartBackend("{\"organizations\":[" + Org + "true},"
                + "{\"id\":\"org-b\",\"apiKey\":\"key-b\",\"aliasMode\":\"suggest\"}]}"))
            {
                FeedbackOn();
                // On two invoices the printed name was taken for the same product: the shared alias is ready.
                SaveInvoice(("Milk 3,2% 1L", 12m, 0.8m));
                SaveInvoice(("Milk 3,2% 1L", 24m, 0.8m));
                // Waits until the backend has published the alias as ready.
                Ui.PumpUntil(() => server.Read(state => state.Aliases.Published().Any(alias => alias.Ready)));

                // Another organisation's licence answer announces it in suggest mode; its dictionary copy fetches it.
                var hub = new AliasDictionaryHub(Path.Combine(sandbox.Root, "alias-b.dat"));
                var settings = InvoiceSettings.Load(CurrentCompany.Id);
                // The settings are changed in memory only, so the decision fetched and observed
                // below is org-b's.
                settings.OrganizationApiKey = "key-b";
                var decision = Done(new BackendClient(settings.BackendBaseUrl, "key-b").CheckPluginLicenseAsync());
                LicenseMonitor.ObserveAliasDictionary(hub, settings, decision);
                Ui.PumpUntil(() => hub.Count > 0);

                // Printed differently, the name has the same key: the dictionary puts the product on the line.
                var catalog = new NomenclatureMatcher();
                // The catalog holds two products, with ids taken from the back office.
                catalog.LoadProducts(new[] { new CatalogProduct(ProductId("Milk 3.2%"), "Milk 3.2%"), new CatalogProduct(ProductId("Cream 33%"), "Cream 33%") });
                // This name differs from the saved "Milk 3,2% 1L" in case and decimal separator.
                var line = new ParsedLine { Name = "MILK 3.2% 1l" };
                // A fresh learning store in b.dat has learned nothing, so a hit can only come from
                // the dictionary. The supplier is passed in capitals.
                new AliasAssistedMatcher(new InvoiceLineMatcher(catalog, new InvoiceLearningStore(Path.Combine(sandbox.Root, "b.dat"))),
                    catalog, hub, () => "FRESH FARM PRODUCE").Match(line, null);
                Assert.Equal("Milk 3.2%", line.DictionaryHit?.Name);
            }
        }

        [Fact]
        public void LedgerOfASaveIsReconciledPastTheGateAtEachCheckpoint()
        {
            using (var sandbox = new PluginSandbox())
            using (var server = sandbox.StartBackend())
            {
                FeedbackOn();
                var control = ImportSaveTests.OpenInvoice(ImportSaveTests.Invoice(("Tomatoes", 10m, 30m), ("Potatoes", 25m, 12m)), out var host);
                Guid documentId;
                using (host)
                {
                    Save(control);
                    // The saved document's id is read from the control after the save.
                    documentId = Ui.Field<Guid?>(control, "_savedDocumentId").Value;
                }
                var potatoes = ((IncomingInvoice)ServiceClientFactory.DocumentService.GetDocument(DocumentType.INCOMING_INVOICE, documentId).CallSync())
                    .Items.OfType<IncomingInvoiceItem>().Single(item => item.Product.NameLocal == "Potatoes");
                // The potatoes line is moved to Onions in the back office after the save, so a
                // later check finds a change.
                BackOfficeData.ChangeLineProduct(documentId, potatoes.Id, ProductId("Onions"));

                // The runner CompanyReconciliation builds, with the licence check and the clock of the test.
                var companyId = CurrentCompany.Id;
                var now = DateTime.UtcNow;
                // The runner uses the test's clock, now, which each step below moves forward.
                using (var runner = new ReconciliationRunner(new MatchLedgerStore(MatchLedgerStore.ResolveDirectory(companyId, null)),
                           new SyrveSnapshotSource(), TelemetryGate.Shared, BackendReconciliationTarget.For(() => companyId), () => true, () => now))
                {
                    // At save time no checkpoint is due, so the pass reports nothing.
                    Assert.Equal(0, Done(runner.RunPassAsync()));
                    now = now.AddHours(25);
                    // Twenty-five hours later the first checkpoint is due and one report is sent.
                    Assert.Equal(1, Done(runner.RunPassAsync()));
                    BackOfficeData.MarkDocumentDeleted(documentId);
                    now = now.AddDays(7);
                    // After deletion and another week, the second checkpoint reports the deleted
                    // document.
                    Assert.Equal(1, Done(runner.RunPassAsync()));
                }

                var reports = server.Read(state => state.Organizations[0].Reconciliations);
                // Reports are keyed by the document id in "D" format, a bar and the checkpoint
                // number.
                var first = reports[documentId.ToString("D") + "|1"];
                Assert.Equal("checked", (string)first["state"]);
                // The single recorded change names the product the line was moved to.
                Assert.Equal(ProductId("Onions"), (Guid)first["changes"].Single()["productId"]);
                Assert.Equal("deleted", (string)reports[documentId.ToString("D") + "|2"]["state"]);
            }
        }

        [Fact]
        public void FreshLicenceAnswerSendsTheWorkstationEnvironment()
        {
            using (var sandbox = new PluginSandbox())
            using (var server = sandbox.StartBackend())
            {
                // The reporter collects the real machine's environment through the system probe,
                // using the real clock.
                var reporter = new EnvironmentReporter(() => new WorkstationEnvironmentCollector(SystemWorkstationProbe.Instance).Collect(), () => DateTime.UtcNow);
                var settings = InvoiceSettings.Load(CurrentCompany.Id);
                var decision = Done(new BackendClient(settings.BackendBaseUrl, settings.OrganizationApiKey).CheckPluginLicenseAsync());
                // The default backend refuses the licence, yet the environment is still sent on
                // this fresh answer.
                Assert.Equal(LicenseState.Denied, decision.State);

                LicenseMonitor.ObserveEnvironment(reporter, settings, decision);
                Ui.PumpUntil(() => server.Read(state => state.Organizations[0].Environment) != null);
                var sent = server.Read(state => state.Organizations[0].Environment);
                // processBits equals the pointer size in bits: 64 in a 64-bit process and 32
                // otherwise.
                Assert.Equal(IntPtr.Size * 8, (int)sent["processBits"]);
            }
        }
    }
}
