/*
 * Exercises two disk-backed stores inside a PluginSandbox. The invoice history store is followed
 * through an upload's life, ending either in a saved document or in a failure. The feedback outbox
 * is drained by the uploader to a backend started inside the sandbox. The backend's licence answer
 * is recorded in a TelemetryGate, which decides whether queued feedback is sent or purged, and the
 * API key saved in settings decides whether the backend accepts a delivery. Drain runs one upload
 * pass synchronously, so the assertions see its finished effects.
 */
using System;
using System.IO;
using System.Linq;
using InvoiceAI.Application.Feedback;
using InvoiceAI.Application.Importing;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Feedback;
using InvoiceAI.Infrastructure.History;
using InvoiceAI.Infrastructure.Licensing;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Syrve;
using Newtonsoft.Json;
using Xunit;

namespace InvoiceAI.Tests
{
    /// <summary>The invoice history store and the matching-feedback path from the outbox to the backend stand-in.</summary>
    public class StoresTests
    {
        [Fact]
        public void HistoryFollowsAnUploadFromFileToSavedDocument()
        {
            using (new PluginSandbox())
            {
                // The store's root is resolved from CurrentCompany.Id, inside the sandbox's using
                // block.
                var history = new InvoiceHistoryStore(InvoiceHistoryStore.ResolveRoot(CurrentCompany.Id, null));
                var pdf = new byte[] { 0x25, 0x50, 0x44, 0x46, 1, 2, 3 };
                // The id that RecordUpload returns keys every later call for that entry:
                // recognition started, then recognised or failed, then saved.
                var saved = history.RecordUpload(pdf, "ff-1001.pdf", "application/pdf");
                history.RecordRecognitionStarted(saved.Id);
                history.RecordRecognition(saved.Id, ImportSaveTests.Invoice(("Tomatoes", 10m, 30m)));
                // The recognised invoice has one line and the sent one has two. The reopened entry
                // must show both sent lines, so RecordSaved is expected to replace the recognised
                // invoice.
                var sent = ImportSaveTests.Invoice(("Tomatoes", 10m, 30m), ("Onions", 5m, 8m));
                var document = new SavedIncomingInvoice(Guid.NewGuid(), 2, "", "0007");
                history.RecordSaved(saved.Id, document, true, sent);

                var failed = history.RecordUpload(new byte[] { 9 }, "photo.png", "image/png");
                history.RecordRecognitionStarted(failed.Id);
                history.RecordFailure(failed.Id, "the image has no text");

                // List is expected newest first, so the failed upload, which was recorded second,
                // comes before the saved one.
                var entries = history.List().ToList();
                Assert.Equal(new[] { failed.Id, saved.Id }, entries.Select(entry => entry.Id));
                Assert.Equal((InvoiceHistoryStatus.Failed, "the image has no text"), (entries[0].Status, entries[0].Error));
                // A failure still stamps RecognitionCompletedAt.
                Assert.NotNull(entries[0].RecognitionCompletedAt);
                Assert.Equal((InvoiceHistoryStatus.Saved, true, document.DocumentId), (entries[1].Status, entries[1].Posted, entries[1].SyrveDocumentId));

                // LoadDocument returns both the stored bytes and the entry, and the media must
                // come back byte for byte.
                var reopened = history.LoadDocument(saved.Id);
                Assert.Equal(pdf, reopened.Media);
                Assert.Equal(("ff-1001.pdf", "application/pdf"), (reopened.Entry.FileName, reopened.Entry.MimeType));
                Assert.Equal(new[] { "Tomatoes", "Onions" }, reopened.Entry.Invoice.Items.Select(line => line.Name));

                // A missing entry: nothing to open, and a record for it is refused (callers catch it).
                Assert.Null(history.LoadDocument(Guid.NewGuid()));
                Assert.Throws<InvalidOperationException>(() => history.RecordFailure(Guid.NewGuid(), "x"));
            }
        }

        /// <summary>
        /// Builds a one-line payload as JSON. A null printedName gives the line that the backend
        /// refuses with 400 in the refusal test.
        /// </summary>
        private static string Payload(string printedName) => JsonConvert.SerializeObject(new MatchFeedbackPayload
        {
            InvoiceId = Guid.NewGuid(),
            SupplierKey = "fresh farm produce",
            Session = new FeedbackSessionPayload { Lines = 1 },
            Lines = { new FeedbackLinePayload { LineNo = 1, PrintedName = printedName, Decision = "confirmed_review" } },
        });

        /// <summary>
        /// Counts the feedback that the backend stored for org-test, read through a selector over
        /// the server state.
        /// </summary>
        private static int Received(InvoiceAI.Stubs.Backend.BackendServer server) =>
            server.Read(state => state.Organizations.Single(org => org.Id == "org-test").Feedback.Count);

        // Blocking, not async: an async test would move the tests after it off the thread that
        // runs the WinForms message loop.
        private static void Drain(FeedbackOutbox outbox, TelemetryGate gate)
        {
            // Each pass gets a fresh uploader, disposed when the pass ends, so only the outbox and
            // the gate carry state from one Drain to the next.
            using (var uploader = new FeedbackUploader(outbox, gate, BackendFeedbackTarget.For(() => CurrentCompany.Id), BackoffPolicy.Standard()))
                uploader.RunPassAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs once with the organisation's matchFeedbackEnabled flag on and once with it off in
        /// the backend seed. That flag reaches the gate only through the licence answer.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void QueuedFeedbackReachesTheBackendOnlyWhenTheLicenceAnswerAllowsIt(bool enabled)
        {
            using (var sandbox = new PluginSandbox())
            using (var server = sandbox.StartBackend("{\"organizations\":[{\"id\":\"org-test\",\"apiKey\":\"key-test\",\"matchFeedbackEnabled\":" + (enabled ? "true" : "false") + "}]}"))
            {
                var gate = new TelemetryGate(Path.Combine(sandbox.Root, "gate.json"));
                // The licence check uses key-test, and ObserveMatchFeedback records its answer in
                // the gate for org-test.
                var decision = new BackendClient(server.BaseUrl, "key-test").CheckPluginLicenseAsync().GetAwaiter().GetResult();
                LicenseMonitor.ObserveMatchFeedback(gate, "org-test", decision);

                var outbox = new FeedbackOutbox(FeedbackOutbox.ResolveDirectory(CurrentCompany.Id, null));
                outbox.Enqueue("org-test", Payload("Tomato round loose"));
                // Queued under an organisation the gate has observed nothing for.
                outbox.Enqueue("org-other", Payload("Onion yellow"));
                Drain(outbox, gate);

                // Delivered, or purged unsent; the other organisation's entry never goes out.
                Assert.Equal(0, outbox.Count);
                Assert.Equal(enabled ? 1 : 0, Received(server));
            }
        }

        [Fact]
        public void RefusedKeyKeepsFeedbackQueuedAndAnInvalidPayloadIsDropped()
        {
            using (var sandbox = new PluginSandbox())
            using (var server = sandbox.StartBackend())
            {
                var gate = new TelemetryGate(Path.Combine(sandbox.Root, "gate.json"));
                // Opens the gate for org-test directly, not through a licence check, so only the
                // saved key decides delivery.
                gate.Observe("org-test", true);
                var outbox = new FeedbackOutbox(FeedbackOutbox.ResolveDirectory(CurrentCompany.Id, null));
                // The first entry carries a null printed name. The second is valid and must still
                // be sent after the first is dropped.
                outbox.Enqueue("org-test", Payload(null));
                outbox.Enqueue("org-test", Payload("Potato washed sack 25kg"));

                // 401 for a key the backend no longer knows: retried later, nothing lost.
                var settings = InvoiceSettings.Load(CurrentCompany.Id);
                // The key is saved before the pass so the uploader sends with it.
                settings.OrganizationApiKey = "key-revoked";
                settings.Save();
                Drain(outbox, gate);
                Assert.Equal((2, 0), (outbox.Count, Received(server)));

                // 400 for a line without a printed name: dropped, and the next entry still goes.
                settings.OrganizationApiKey = "key-test";
                settings.Save();
                Drain(outbox, gate);
                // With the key restored, the pass drops the invalid entry and delivers the other,
                // giving an empty outbox and one received entry.
                Assert.Equal((0, 1), (outbox.Count, Received(server)));
            }
        }
    }
}
