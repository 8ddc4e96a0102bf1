/*
 * Tests the settings tab and the licence, OCR budget, update and help features of the import tab,
 * each inside a fresh plugin sandbox, mostly against a backend server seeded with JSON. Private
 * handlers are called by name through Ui.Call. Run waits for the returned task by pumping the UI
 * loop, so async handlers finish on the UI thread before their labels are read. Seed wraps the
 * test organisation's record so each test can add tariff, denial or release fields to it. The
 * update test stages zipped releases in a folder the server publishes, then uses a key pair of its
 * own to exercise signature, digest and file checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using InvoiceAI.Application.Importing;
using InvoiceAI.Application.Recognition;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Licensing;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Infrastructure.Update;
using InvoiceAI.Localization;
using InvoiceAI.Presentation.Import;
using InvoiceAI.Presentation.Settings;
using InvoiceAI.Presentation.Shared;
using InvoiceAI.Stubs.Backend;
using Xunit;

namespace InvoiceAI.Tests
{
    /// <summary>The settings tab's jobs and the licence, budget, update and help parts of the import tab.</summary>
    public class SettingsJobsTests
    {
        /// <summary>The seed of the test organisation PluginSandbox.StartBackend stores, with more of its fields.</summary>
        private static string Seed(string organisationFields, string otherFields = "") =>
            "{" + otherFields + "\"organizations\":[{\"id\":\"org-test\",\"apiKey\":\"key-test\",\"name\":\"Test org\"" + organisationFields + "}]}";

        /// <summary>
        /// Reads the text of a private LabelControl field on the given control.
        /// </summary>
        private static string Text(object control, string field) => Ui.Field<LabelControl>(control, field).Text;

        /// <summary>
        /// Invokes the named private method, which must return a Task, waits for it and returns it,
        /// so callers can cast it to Task&lt;bool&gt; and read Result.
        /// </summary>
        private static object Run(object control, string method)
        {
            var task = (Task)Ui.Call(control, method);
            // Pumping instead of blocking lets continuations posted back to the UI thread run; a
            // plain Wait on the UI thread could hang on them.
            Ui.PumpUntil(() => task.IsCompleted, 20000);
            // GetResult rethrows the handler's own exception rather than wrapping it in an
            // AggregateException.
            task.GetAwaiter().GetResult();
            return task;
        }

        /// <summary>
        /// The same depth-first walk used by the problem-report tests.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control root) =>
            root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

        /// <summary>
        /// Saves a backend URL into the current company's settings, so controls created afterwards
        /// talk to that server.
        /// </summary>
        private static void PointSettingsAt(string backendUrl)
        {
            var settings = InvoiceSettings.Load(CurrentCompany.Id);
            settings.BackendBaseUrl = backendUrl;
            settings.Save();
        }

        [Fact]
        public void ActivateShowsTheRefusalInTheUsersWordsAndStoresNothing()
        {
            // The server is seeded with a code already used and a code bound to one CRM id; any
            // other code is unknown to it.
            using (new PluginSandbox())
            using (var server = new BackendServer(BackendSeed.FromJson(
                "{\"activationCodes\":[{\"code\":\"USED-1\",\"state\":\"used\"},{\"code\":\"ELSEWHERE-1\",\"crmIds\":[\"7000001\"]}]}")))
            {
                // Start returns the server's base URL, which the settings are then pointed at.
                PointSettingsAt(server.Start());
                var control = new InvoiceSettingsControl();
                using (Ui.Host(control))
                {
                    // Types the code, runs the activation handler to completion and returns what
                    // the status label then says.
                    string Activate(string code)
                    {
                        Ui.Field<TextEdit>(control, "_activationCode").Text = code;
                        Run(control, "OnActivateAsync");
                        return Text(control, "_activationStatus");
                    }

                    // A blank code is refused locally with a prompt, before any request.
                    Assert.Equal(Strings.Get("Settings_EnterActivationCode"), Activate("   "));
                    // For an unknown code the server's own refusal text appears after the
                    // localized prefix.
                    Assert.Equal(Strings.Format("Settings_ActivationFailedPrefix", "activation is refused: this server issues no licences"), Activate("NEVER-ISSUED"));
                    Assert.Equal(Strings.Format("Settings_ActivationFailedPrefix", Strings.Get("Activation_CodeUsed")), Activate("USED-1"));
                    // The mismatch message names the bound CRM id and a venue description built
                    // from the server's answer.
                    Assert.Equal(Strings.Format("Settings_ActivationFailedPrefix", Strings.Format("Activation_CrmMismatch", "7000001",
                        Strings.Format("Activation_VenueNamed", "Harbour Kitchen Ltd", "4051237, 4051990"))), Activate("ELSEWHERE-1"));
                    // None of the refusals stored an organisation id.
                    Assert.Equal("", InvoiceSettings.Load(CurrentCompany.Id).OrganizationId);
                }
            }
        }

        [Fact]
        public void VerifyShowsConnectionLicenceAndBudgetOnceActivated()
        {
            using (var sandbox = new PluginSandbox())
            {
                var control = new InvoiceSettingsControl();
                using (Ui.Host(control))
                {
                    // Not activated: said at once, nothing is asked.
                    Run(control, "OnVerifyAsync");
                    // Without activation, verify says so at once and leaves the licence label
                    // empty.
                    Assert.Equal(Strings.Get("Settings_NotActivatedYet"), Text(control, "_connectionStatus"));
                    Assert.Equal("", Text(control, "_licenseStatus"));
                }

                // paidUntil is 20 days ahead, so the monthly allowance is still current.
                var paidUntil = DateTimeOffset.UtcNow.AddDays(20);
                // The tariff gives 20 daily units and 300 monthly plus 50 top-up units, which the
                // budget text shows as 350 of 350.
                using (sandbox.StartBackend(Seed(",\"tariff\":{\"dailyUnits\":20,\"monthly\":{\"paidUntil\":\"" + paidUntil.ToString("o") + "\",\"allowanceUnits\":300,\"topupUnits\":50}}")))
                {
                    // A fresh control is created so that its opening budget read goes to the
                    // server just started.
                    control = new InvoiceSettingsControl();
                    using (Ui.Host(control))
                    {
                        var budget = Strings.Format("Settings_OcrUnitsRemaining", 20d, 20d) + " "
                                     + Strings.Format("Settings_OcrMonthlyUnitsRemaining", 350d, 350d, paidUntil.ToString("yyyy-MM-dd"));
                        // The tab reads the budget once on its own when it opens.
                        Ui.PumpUntil(() => Text(control, "_ocrBudgetStatus") == budget);
                        Run(control, "OnVerifyAsync");
                        Assert.Equal(Strings.Get("Settings_ConnectionOk"), Text(control, "_connectionStatus"));
                        // The connection works, yet the licence answer is denied with code
                        // license_inactive; the budget stays as first read and the monitor's state
                        // becomes Denied.
                        Assert.Equal(Strings.Format("Settings_LicenseDeniedWithCode", "license_inactive"), Text(control, "_licenseStatus"));
                        Assert.Equal(budget, Text(control, "_ocrBudgetStatus"));
                        Assert.Equal(LicenseState.Denied, LicenseMonitor.Current.State);
                    }
                }
            }
        }

        [Fact]
        public void ImportTabHoldsTheDeniedLicenceAndShowsTheBudgetAndItsNotice()
        {
            using (var sandbox = new PluginSandbox())
            using (var server = sandbox.StartBackend(Seed(",\"deniedCode\":\"payment_overdue\",\"deniedMessage\":\"The March invoice is unpaid.\","
                + "\"tariff\":{\"monthly\":{\"paidUntil\":\"" + DateTimeOffset.UtcNow.AddDays(20).ToString("o") + "\",\"allowanceUnits\":1},"
                + "\"upgrade\":{\"packageName\":\"Kitchen 500\",\"monthlyUnits\":500,\"priceUah\":900}}")))
            {
                var control = new InvoiceImportControl();
                // The indicator is fetched before hosting; its text is cleared and polled in the
                // loop below.
                var indicator = Ui.Field<LabelControl>(control, "_ocrBudgetIndicator");
                using (Ui.Host(control))
                {
                    // Opening the tab applies the monitor's answer and reads the budget; one unit of
                    // one left is nothing to announce.
                    Ui.PumpUntil(() => Ui.Field<LicenseDecision>(control, "_lastLicense")?.Message == "The March invoice is unpaid."
                                       && indicator.Text.Length > 0);
                    // The denied answer has switched off the flag that gates OCR.
                    Assert.False(Ui.Field<bool>(control, "_licenseAllowsOcr"));
                    Assert.Equal(Strings.Get("Import_OcrUnitsUnlimitedDaily") + " " + Strings.Format("Import_OcrMonthlyUnitsRemaining", 1d, 1d), indicator.Text);

                    // Recognition is refused with the server's own words.
                    var allowed = (Task<bool>)Run(control, "EnsureLicenseAllowsOcrAsync");
                    // The gate returns false and puts the server's message in the status label.
                    Assert.False(allowed.Result);
                    Assert.Equal("The March invoice is unpaid.", Text(control, "_status"));

                    // Past the gate one page is read; the timer's next refresh shows the month used
                    // up and announces it once, with the upgrade offer.
                    var recognition = new OcrRecognitionService(new BackendClient(server.BaseUrl, "key-test"), "org-test", TimeSpan.FromMilliseconds(50));
                    // Recognition goes straight through OcrRecognitionService, past the tab's
                    // gate, and uses up the single monthly unit; Task.Run keeps the blocking
                    // Result off the UI thread's context.
                    Assert.Equal("succeeded", Task.Run(() => recognition.RecognizeAsync(ImportJobsTests.Pdf("Supplier: Fresh Farm Produce", "Invoice: FF-2001", "Date: 2025-03-03", "Currency: UAH", "Tomatoes | 10 | kg | 30 | 20"), "ff.pdf", "application/pdf", CancellationToken.None)).Result.Status);
                    // The refresh timer's OnTick is invoked directly instead of waiting for its
                    // interval.
                    var timer = Ui.Field<System.Windows.Forms.Timer>(control, "_ocrBudgetRefreshTimer");
                    var exhausted = Strings.Get("Notice_QuotaExhausted") + " " + Strings.Format("Notice_UpgradeRecommendation", "Kitchen 500", 500d, 900d);
                    // Two ticks: the first finds the month used up and shows the notice with the
                    // upgrade offer, the second must show no message, so the notice appears once.
                    for (var tick = 0; tick < 2; tick++)
                    {
                        var notices = new List<string>();
                        Ui.AnswerDialogs(() =>
                        {
                            // Clearing the text lets the wait below detect the value written by
                            // this tick's refresh.
                            indicator.Text = "";
                            Ui.Call(timer, "OnTick", EventArgs.Empty);
                            Ui.PumpUntil(() => indicator.Text.Length > 0);
                        }, form =>
                        {
                            // Each message box the tick opens is recorded by its text.
                            notices.Add(MessageText(form));
                            form.Close();
                        });
                        // An empty array on the second tick asserts that no form opened at all.
                        Assert.Equal(tick == 0 ? new[] { exhausted } : new string[0], notices);
                    }
                    // Now 0 of 1 monthly units remain, and the indicator turns firebrick.
                    Assert.Equal(Strings.Get("Import_OcrUnitsUnlimitedDaily") + " " + Strings.Format("Import_OcrMonthlyUnitsRemaining", 0d, 1d), indicator.Text);
                    Assert.Equal(Color.Firebrick, indicator.ForeColor);
                }
            }
        }

        /// <summary>The text of a message box (under Mono a form that keeps it in a field).</summary>
        private static string MessageText(Form form) =>
            form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(form) as string ?? form.Text;

        [Fact]
        public void SavedOptionsReloadAndReachTheImportTab()
        {
            using (new PluginSandbox())
            {
                var control = new InvoiceSettingsControl();
                using (Ui.Host(control))
                {
                    // Index 1 of the supplier order is saved as RestApiFirst, as the tuple
                    // comparison below shows.
                    Ui.Field<ComboBoxEdit>(control, "_supplierOrder").SelectedIndex = 1;
                    Ui.Field<CheckEdit>(control, "_allowBackendSupplier").Checked = false;
                    Ui.Field<SpinEdit>(control, "_queueRetentionDays").Value = 30;
                    Ui.Field<SpinEdit>(control, "_priceChangeWarningPercent").Value = 5;
                    Ui.Field<CheckEdit>(control, "_sendPackagingQuantities").Checked = true;
                    var types = Ui.Field<Dictionary<CatalogProductTypes, CheckEdit>>(control, "_productTypes");
                    // The clicks go through OnClick as a user's would, so the tab's rule for
                    // ticking and unticking types applies; the end state is Prepared alone.
                    Ui.Call(types[CatalogProductTypes.Prepared], "OnClick", EventArgs.Empty);
                    Ui.Call(types[CatalogProductTypes.Goods], "OnClick", EventArgs.Empty);
                    // The last type ticked stays ticked.
                    Ui.Call(types[CatalogProductTypes.Prepared], "OnClick", EventArgs.Empty);
                    Assert.True(types[CatalogProductTypes.Prepared].Checked);
                    // OnSave writes the settings and confirms in _saveStatus.
                    Ui.Call(control, "OnSave");
                    Assert.Equal(Strings.Get("Settings_SavedNotice"), Text(control, "_saveStatus"));
                }

                // Reloading from disk shows that every changed field reached the file.
                var saved = InvoiceSettings.Load(CurrentCompany.Id);
                Assert.Equal((SupplierCreationOrder.RestApiFirst, false, 30, 5, true, CatalogProductTypes.Prepared),
                    (saved.SupplierCreationOrder, saved.AllowBackendSupplierCreation, saved.QueueRetentionDays,
                        saved.PriceChangeWarningPercent, saved.SendPackagingQuantities, saved.CatalogProductTypes));
                // A newly created settings control reads the saved values back into its editors.
                using (var reopened = new InvoiceSettingsControl())
                {
                    Assert.Equal(1, Ui.Field<ComboBoxEdit>(reopened, "_supplierOrder").SelectedIndex);
                    Assert.Equal(30, Ui.Field<SpinEdit>(reopened, "_queueRetentionDays").Value);
                    Assert.False(Ui.Field<Dictionary<CatalogProductTypes, CheckEdit>>(reopened, "_productTypes")[CatalogProductTypes.Goods].Checked);
                }

                // The import tab now loads only the back office's prepared products.
                var import = new InvoiceImportControl();
                using (Ui.Host(import))
                {
                    // LoadCatalog now applies the saved product-type filter; the summary numbers
                    // reflect that filter.
                    Assert.True(import.LoadCatalog());
                    Assert.StartsWith(Strings.Format("Catalog_UpdatedSummary", 3, 4, 2), Text(import, "_status"));
                }
            }
        }

        [Fact]
        public void AnUnreadableSettingsFileIsNotOverwritten()
        {
            using (new PluginSandbox())
            {
                // Another program holds the settings file open, so it cannot be read.
                PointSettingsAt("http://127.0.0.1:9");
                // The first candidate path is the file just written.
                var path = InvoiceSettings.CandidatePaths()[0];
                var before = File.ReadAllText(path);
                // FileShare.None makes every other open of the file fail while this stream lives.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    var control = new InvoiceSettingsControl();
                    using (Ui.Host(control))
                    {
                        // The load error names the path; only the text before the exception's
                        // detail is compared, so the trailing period and space are trimmed from
                        // the format.
                        Assert.StartsWith(Strings.Format("Settings_LoadFailed", path, "").TrimEnd('.', ' '), Text(control, "_saveStatus"));
                        // Saving after a failed load is refused, so the unreadable file keeps its
                        // content.
                        Ui.Call(control, "OnSave");
                        Assert.Equal(Strings.Format("Settings_SaveFailedPrefix", Strings.Get("Settings_NotOverwritten")), Text(control, "_saveStatus"));
                    }
                }
                // After the lock is released the file still holds exactly what it held before.
                Assert.Equal(before, File.ReadAllText(path));
            }
        }

        [Fact]
        public void QueueStatusAndPruneNow()
        {
            using (var sandbox = new PluginSandbox())
            {
                var queue = new InvoiceImportQueue(InvoiceImportQueue.ResolvePath(CurrentCompany.Id, ""));
                // Three files queued 10, 3 and 0 days ago, each an hour earlier still, so their
                // ages lie just past whole days.
                queue.Enqueue(new[] { 10, 3, 0 }.Select(days =>
                {
                    var file = Path.Combine(sandbox.Root, "invoice-" + days + ".pdf");
                    File.WriteAllBytes(file, new byte[] { 1 });
                    return new InvoiceQueueItem { Path = file, QueuedAtUtc = DateTimeOffset.UtcNow.AddDays(-days).AddHours(-1) };
                }));
                var control = new InvoiceSettingsControl();
                using (Ui.Host(control))
                {
                    // The status reports 3 items with the oldest 10 days old.
                    Assert.Equal(Strings.Format("Settings_QueueStatus", 3, 10), Text(control, "_queueStatus"));
                    // The retention in the field applies before it is saved; 0 keeps everything.
                    var retention = Ui.Field<SpinEdit>(control, "_queueRetentionDays");
                    // A retention of 0 keeps everything, so pruning finds nothing stale.
                    retention.Value = 0;
                    Ui.Call(control, "OnPruneQueueNow");
                    Assert.Equal(Strings.Get("Settings_QueueNoStale"), Text(control, "_saveStatus"));
                    // With 7 days only the item just over 10 days old goes; the two left have the
                    // oldest at 3 days.
                    retention.Value = 7;
                    Ui.Call(control, "OnPruneQueueNow");
                    Assert.Equal(Strings.Format("Settings_QueuePruned", 1), Text(control, "_saveStatus"));
                    Assert.Equal(Strings.Format("Settings_QueueStatus", 2, 3), Text(control, "_queueStatus"));
                }
            }
        }

        /// <summary>
        /// Writes a release's plugin files under content-version/Plugins, zips that folder next to
        /// a changelog text, and marks each file with "version path" so the test can tell which
        /// release installed it; with complete false only InvoiceAI.Plugin.dll is written.
        /// </summary>
        private static void StageRelease(string folder, string version, bool complete = true)
        {
            var content = Path.Combine(folder, "content-" + version);
            var files = new[] { "InvoiceAI.Plugin.dll", "Adapters/InvoiceAI.Adapter.dll", "Adapters/ru/InvoiceAI.Adapter.resources.dll", "Adapters/en/InvoiceAI.Adapter.resources.dll" };
            foreach (var file in files.Take(complete ? files.Length : 1))
            {
                var path = Path.Combine(content, "Plugins", file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, version + " " + file);
            }
            // CreateFromDirectory leaves out the content folder itself, so the archive's entries
            // start with Plugins/.
            ZipFile.CreateFromDirectory(content, Path.Combine(folder, "InvoiceAI-" + version + ".zip"));
            File.WriteAllText(Path.Combine(folder, "InvoiceAI-" + version + ".txt"), "Faster matching in " + version);
        }

        [Fact]
        public void UpdateCheckDownloadAndVerifiedInstall()
        {
            using (var sandbox = new PluginSandbox())
            {
                var releases = Directory.CreateDirectory(Path.Combine(sandbox.Root, "releases")).FullName;
                using (var server = sandbox.StartBackend(Seed("", "\"releasesDir\":\"" + releases + "\",")))
                {
                    var url = server.BaseUrl;
                    var control = new InvoiceSettingsControl();
                    using (Ui.Host(control))
                    {
                        // CurrentVersion is the running plugin's version, shown in the up-to-date
                        // message.
                        var upToDate = Strings.Format("Settings_UpdateUpToDate", PluginUpdateService.CurrentVersion.ToString());
                        // With no release staged the tab reports up to date.
                        Run(control, "OnCheckForUpdateAsync");
                        Assert.Equal(upToDate, Text(control, "_updateStatus"));
                        // 0.9.0 is not newer than the running plugin, so the status does not
                        // change.
                        StageRelease(releases, "0.9.0");
                        Run(control, "OnCheckForUpdateAsync");
                        Assert.Equal(upToDate, Text(control, "_updateStatus"));

                        // A newer release is downloaded, but the embedded key finds no valid signature
                        // on it, so nothing of the installed plug-in moves.
                        StageRelease(releases, "9.1.0");
                        // The installed plugins directory, checked for a .previous backup folder
                        // that an install would create.
                        var live = PluginUpdateService.ResolvePluginsDirectory();
                        Run(control, "OnCheckForUpdateAsync");
                        // The archive is downloaded, but verification with the embedded key fails,
                        // so the install stops.
                        Assert.Equal(Strings.Format("Settings_UpdateFailedPrefix", Strings.Get("Settings_UpdateSignatureInvalid")), Text(control, "_updateStatus"));
                        Assert.False(Directory.Exists(Path.Combine(live, ".previous")));
                    }

                    // The import tab's own check, for the activated organisation, takes the same
                    // release and, failing the same check, shows no notice and moves nothing.
                    var import = new InvoiceImportControl();
                    using (Ui.Host(import))
                    {
                        // The import tab's check takes the same release, fails the same
                        // verification, and shows no notice and makes no backup.
                        Run(import, "CheckAndApplyPluginUpdateAsync");
                        Assert.Equal("", Text(import, "_updateNotice"));
                        Assert.False(Directory.Exists(Path.Combine(PluginUpdateService.ResolvePluginsDirectory(), ".previous")));
                    }

                    // With a key of the test's own the same release installs, keeping the old files.
                    using (var rsa = new RSACryptoServiceProvider(2048))
                    {
                        // Only the public key goes to the verifier; the private key in rsa signs
                        // the archive below.
                        var publicKey = rsa.ToXmlString(false);
                        // The update service takes its signature check as a delegate over hash and
                        // signature.
                        var updater = new PluginUpdateService((hash, signature) => RsaSignatureVerifier.VerifyHash(publicKey, hash, signature));
                        // An empty organisation key is enough here to check for and download
                        // releases.
                        var client = new BackendClient(url, "");
                        var status = Task.Run(() => updater.CheckForUpdateAsync(client)).Result;
                        Assert.Equal(("9.1.0", "Faster matching in 9.1.0"), (status.LatestVersion, status.Changelog));
                        // A separate Plugins folder in the sandbox is the install target, so the
                        // live directory stays untouched.
                        var plugins = Directory.CreateDirectory(Path.Combine(sandbox.Root, "Plugins")).FullName;
                        File.WriteAllText(Path.Combine(plugins, "InvoiceAI.Plugin.dll"), "installed");
                        // Signs the SHA-256 of the staged archive for status.LatestVersion with
                        // the private key, stores the signature in status, then downloads and
                        // installs; signing on each call keeps the signature matched to the
                        // current release.
                        PluginUpdateResult Apply()
                        {
                            using (var sha = SHA256.Create())
                            {
                                var zip = File.ReadAllBytes(Path.Combine(releases, "InvoiceAI-" + status.LatestVersion + ".zip"));
                                status.SignatureBase64 = Convert.ToBase64String(rsa.SignHash(sha.ComputeHash(zip), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                            }
                            return Task.Run(() => updater.DownloadAndApplyAsync(client, status, plugins)).Result;
                        }

                        var result = Apply();
                        // ErrorMessage is passed as the assertion message so a failed install
                        // shows its reason.
                        Assert.True(result.Success, result.ErrorMessage);
                        Assert.Equal("9.1.0 InvoiceAI.Plugin.dll", File.ReadAllText(Path.Combine(plugins, "InvoiceAI.Plugin.dll")));
                        Assert.Equal("9.1.0 Adapters/en/InvoiceAI.Adapter.resources.dll", File.ReadAllText(Path.Combine(plugins, "Adapters", "en", "InvoiceAI.Adapter.resources.dll")));
                        // The replaced file is kept under .previous with its earlier content.
                        Assert.Equal("installed", File.ReadAllText(Path.Combine(plugins, ".previous", "InvoiceAI.Plugin.dll")));

                        // A download that does not match its published digest, and a signed archive
                        // that lacks files, are refused before anything is replaced.
                        StageRelease(releases, "9.2.0", complete: false);
                        // The new check finds 9.2.0, whose archive holds only the main dll.
                        status = Task.Run(() => updater.CheckForUpdateAsync(client)).Result;
                        var published = status.Sha256;
                        // Replacing the published digest makes the downloaded archive fail its
                        // digest check.
                        status.Sha256 = new string('0', 64);
                        Assert.Equal("checksum-mismatch", Apply().ErrorMessage);
                        status.Sha256 = published;
                        // With the correct digest and a valid signature the archive still fails,
                        // naming the first missing file, and the 9.1.0 install is left in place.
                        Assert.Equal("archive-missing-file:" + Path.Combine("Adapters", "InvoiceAI.Adapter.dll"), Apply().ErrorMessage);
                        Assert.Equal("9.1.0 InvoiceAI.Plugin.dll", File.ReadAllText(Path.Combine(plugins, "InvoiceAI.Plugin.dll")));
                    }

                    // A release linked on another host is fetched without the organisation's key.
                    var requests = new List<HttpRequestMessage>();
                    // RecordingHandler keeps every request, so the Authorization header of each
                    // can be inspected.
                    var keyed = new BackendClient(url, "org-key", new RecordingHandler(requests));
                    Task.Run(() => keyed.DownloadPluginReleaseAsync("http://releases.invalid/InvoiceAI.zip")).Wait();
                    Task.Run(() => keyed.DownloadPluginReleaseAsync("/v1/plugin/releases/InvoiceAI.zip")).Wait();
                    // The absolute URL on another host goes out without Authorization; the
                    // relative path, resolved against the backend, carries it.
                    Assert.Equal(new[] { false, true }, requests.Select(request => request.Headers.Authorization != null));
                }
            }
        }

        /// <summary>
        /// Records each outgoing request and answers it with an empty 200 response, without using
        /// the network.
        /// </summary>
        private sealed class RecordingHandler : HttpMessageHandler
        {
            private readonly List<HttpRequestMessage> _requests;

            public RecordingHandler(List<HttpRequestMessage> requests) => _requests = requests;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                _requests.Add(request);
                return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[0]) });
            }
        }

        [Fact]
        public void HelpOpensWithItsTextFromBothTabs()
        {
            using (new PluginSandbox())
            {
                var settings = new InvoiceSettingsControl();
                var import = new InvoiceImportControl();
                // Buttons are found before hosting: the settings one by its localized text, the
                // import one through its field.
                var buttons = new[]
                {
                    Descendants(settings).OfType<SimpleButton>().Single(button => button.Text == Strings.Get("Settings_HelpButton")),
                    Ui.Field<SimpleButton>(import, "_helpButton"),
                };
                using (Ui.Host(settings))
                using (Ui.Host(import))
                {
                    foreach (var button in buttons)
                    {
                        var texts = new List<string>();
                        // AnswerDialogs returns the titles of the forms that opened; texts
                        // collects the labels inside the help panel.
                        var shown = Ui.AnswerDialogs(button.PerformClick, form =>
                        {
                            texts.AddRange(Descendants(form).OfType<HelpPanel>().SelectMany(panel => panel.Controls.OfType<Label>()).Select(label => label.Text));
                            form.Close();
                        });
                        // Each click opens exactly one form, the help window.
                        Assert.Equal(new[] { Strings.Get("Help_Title") }, shown);
                        Assert.Contains("Import an invoice", texts);
                    }
                }
            }
        }
    }
}
