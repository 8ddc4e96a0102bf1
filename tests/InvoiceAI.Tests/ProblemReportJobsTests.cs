/*
 * Drives the problem-report feature through the import tab and through the report service, against
 * a backend server started in a plugin sandbox, then reads what the server stored. Helpers walk
 * the control tree to find DevExpress editors and buttons by their localized text, fill the report
 * dialog and press Send, while Ui.AnswerDialogs handles each modal form as it opens. One test
 * sends drafts straight through ProblemReportService and BackendClient, so every server answer
 * maps to a send outcome. The others follow the error offer bar after a failed save, and the reply
 * shown after a licence check. Each test opens its own sandbox and server because the assertions
 * expect exactly one stored report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using InvoiceAI.Application.ProblemReports;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Diagnostics;
using InvoiceAI.Infrastructure.ProblemReports;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Localization;
using InvoiceAI.Presentation.Import;
using InvoiceAI.Presentation.ProblemReports;
using Resto.Stubs;
using Xunit;

namespace InvoiceAI.Tests
{
    /// <summary>
    /// Problem reports, the error offer and replies, started as the import tab starts them and sent
    /// to the backend stand-in.
    /// </summary>
    public class ProblemReportJobsTests
    {
        /// <summary>
        /// Depth-first and pre-order: each child comes before its own descendants, so the sequence
        /// covers every nested control, not only direct children.
        /// </summary>
        internal static IEnumerable<Control> Descendants(Control root) =>
            root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

        /// <summary>
        /// Matches on the localized string for key, so it follows the current UI language; First
        /// throws when no such button exists, which fails the test instead of doing nothing.
        /// </summary>
        internal static void Press(Control root, string key) =>
            Descendants(root).OfType<SimpleButton>().First(button => button.Text == Strings.Get(key)).PerformClick();

        /// <summary>Writes the comment, ticks "attach logs" and presses Send in an open report dialog.</summary>
        private static void FillAndSend(Form dialog, string comment)
        {
            // Single also asserts that the dialog has exactly one memo editor, the comment box.
            Descendants(dialog).OfType<MemoEdit>().Single().Text = comment;
            // Ticking this box makes the service attach the plugin log, which the first test
            // checks for scrubbing.
            Descendants(dialog).OfType<CheckEdit>().First(box => box.Text == Strings.Get("Report_IncludeLogs")).Checked = true;
            Press(dialog, "Report_Send");
        }

        /// <summary>More → "Report a problem", as the menu item does it; the report is written and sent.</summary>
        private static string[] ReportFromMoreMenu(InvoiceImportControl control, string comment) =>
            Ui.AnswerDialogs(() =>
            {
                // The menu is read from the private field, so the click runs the same handler as
                // the real menu item.
                Ui.Field<ContextMenuStrip>(control, "_moreMenu").Items.OfType<ToolStripMenuItem>()
                    .Single(item => item.Text == Strings.Get("Report_MenuItem")).PerformClick();
            }, form =>
            {
                // Any other form that opens is closed unanswered, so the dialog loop never waits
                // on it.
                if (form is ProblemReportDialog) FillAndSend(form, comment);
                else form.Close();
            });

        /// <summary>
        /// The comment is sent with surrounding spaces to show that they are trimmed. The log line
        /// holds a password and an email address to show that both are replaced, by [secret] and
        /// [email], in the sent logs.
        /// </summary>
        [Fact]
        public void MoreMenuReportSendsCommentScrubbedLogAndEnvironment()
        {
            using (var sandbox = new PluginSandbox())
            using (var server = sandbox.StartBackend())
            {
                // Written before the control exists, so the log is already there when the report
                // collects it.
                File.WriteAllText(Path.Combine(sandbox.Root, "plugin.log"),
                    "2026-03-01T10:00:00Z [W] Sync: retried with password=hunter2 for ops@example.com\n");
                var control = new InvoiceImportControl();
                using (Ui.Host(control))
                {
                    var seen = ReportFromMoreMenu(control, "  Totals were off by 0.40  ");

                    // seen holds the titles of the dialogs that opened, so the report dialog must
                    // have appeared.
                    Assert.Contains(Strings.Get("Report_Title"), seen);
                    var report = server.Read(state => state.Reports.Values.Single());
                    Assert.Equal("Totals were off by 0.40", report.Comment);
                    // "button" marks a report started from the menu; the failed-save test expects
                    // "error" for one started from the offer bar.
                    Assert.Equal("button", (string)report.Payload["origin"]);
                    Assert.Contains("retried with password=[secret] for [email]", (string)report.Payload["logs"]);
                    Assert.False(string.IsNullOrEmpty((string)report.Payload["osVersion"]));
                }
            }
        }

        [Fact]
        public void SendOutcomesFollowTheStandInsAnswers()
        {
            using (var sandbox = new PluginSandbox())
            using (var server = sandbox.StartBackend())
            {
                // Built by hand with the fixed last-document id "doc-7" and a screenshot source on
                // a zero window handle, so only the draft varies between sends.
                var service = new ProblemReportService(PluginDiagnostics.LogSource(), BackendProblemReportTarget.For(() => CurrentCompany.Id),
                    new DesktopEnvironmentInfo(), () => "doc-7", new WindowScreenshotSource(() => IntPtr.Zero));
                // Done waits for the send task; only its outcome is compared.
                ProblemReportSendOutcome Send(string comment, bool logs = false, byte[] screenshot = null) =>
                    BackgroundJobsTests.Done(service.SendAsync(new ProblemReportDraft { Comment = comment, IncludeLogs = logs, Screenshot = screenshot })).Outcome;
                // Rewrites the organisation key in the saved settings, so the next Send uses that
                // key.
                void SetKey(string key)
                {
                    var settings = InvoiceSettings.Load(CurrentCompany.Id);
                    settings.OrganizationApiKey = key;
                    settings.Save();
                }

                // The dialog's own check: no comment, or one over 2000 characters, never reaches the server.
                Assert.Equal(ProblemReportProblem.CommentMissing, ProblemReportService.Check(new ProblemReportDraft { Comment = "   " }));
                // 2001 is one character past the 2000 limit.
                Assert.Equal(ProblemReportProblem.CommentTooLong, ProblemReportService.Check(new ProblemReportDraft { Comment = new string('x', 2001) }));
                // Send applies the same check and returns Refused; the count below stays 0 because
                // nothing was posted.
                Assert.Equal(ProblemReportSendOutcome.Refused, Send(new string('x', 2001)));
                Assert.Equal(0, server.Read(state => state.Reports.Count));

                // A window picture, encoded under the limit, travels with the report.
                using (var panel = new Panel { Width = 1800, Height = 900, BackColor = Color.SteelBlue })
                using (var bitmap = new Bitmap(panel.Width, panel.Height))
                {
                    // The 1800-pixel-wide picture is wider than the encoder allows; Encode scales
                    // it so its width becomes 1600.
                    panel.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    var image = ScreenshotEncoder.Encode(bitmap);
                    Assert.Equal(1600, image.Width);
                    Assert.Equal(ProblemReportSendOutcome.Sent, Send("With a picture", screenshot: image.Bytes));
                }
                // Single holds because only the picture report has reached the server so far.
                var sent = server.Read(state => state.Reports.Values.Single().Payload);
                Assert.Equal("doc-7", (string)sent["lastDocumentId"]);
                // The screenshot travels as base64; decoded, it must be non-empty and no larger
                // than TargetBytes.
                Assert.InRange(Convert.FromBase64String((string)sent["screenshot"]).Length, 1, ScreenshotEncoder.TargetBytes);

                // What the stand-in refuses from the request: a comment the server counts as too long (400), a body
                // over 4 MiB with the whole log (413), a key it does not know (401).
                var refused = BackgroundJobsTests.Done(new BackendClient(server.BaseUrl, "key-test")
                    .PostProblemReportAsync(new ProblemReportPayload { Comment = new string('x', 2001), Origin = "button" }));
                // Posting with BackendClient skips the local check, so here the server's 400
                // answer produces Refused, and ProblemReportMessages turns it into text naming the
                // range "1 to 2000".
                Assert.Equal(ProblemReportSendOutcome.Refused, refused.Outcome);
                Assert.Contains("1 to 2000", ProblemReportMessages.For(refused));
                // 160000 lines of 32 characters make 5,120,000 bytes of log, over the 4 MiB
                // (4,194,304 bytes) body limit, so the server answers 413 and the outcome is
                // TooLarge.
                File.WriteAllText(Path.Combine(sandbox.Root, "plugin.log"), string.Concat(Enumerable.Repeat("[I] Catalog: loaded 17 products\n", 160000)));
                Assert.Equal(ProblemReportSendOutcome.TooLarge, Send("With the whole log", logs: true));
                SetKey("key-unknown");
                // An unknown key draws a 401, which is reported as NotConnected.
                Assert.Equal(ProblemReportSendOutcome.NotConnected, Send("Unknown key"));
                SetKey("");
                // An empty key counts as not activated and also gives NotConnected.
                Assert.Equal(ProblemReportSendOutcome.NotConnected, Send("Not activated"));
                SetKey("key-test");
                // The valid key is restored before the server stops, so only the lost connection
                // can explain Unreachable.
                server.Stop();
                Assert.Equal(ProblemReportSendOutcome.Unreachable, Send("Server gone"));
                // Of all the sends in this test, only the picture report was stored.
                Assert.Equal(1, server.Read(state => state.Reports.Count));
            }
        }

        [Fact]
        public void FailedSaveOffersAReportThatCarriesTheError()
        {
            using (var sandbox = new PluginSandbox())
            using (var server = sandbox.StartBackend())
            {
                // OpenInvoice returns the control and its host; the using below disposes the host.
                var control = ImportSaveTests.OpenInvoice(ImportSaveTests.Invoice(("Tomatoes", 10m, 30m)), out var host);
                using (host)
                {
                    // The first save creates the document in the back office and fills
                    // _savedDocumentId.
                    BackgroundJobsTests.Save(control);
                    // The document is deleted in the back office while the invoice is still open; a line added
                    // afterwards cannot be appended to it.
                    BackOfficeData.MarkDocumentDeleted(Ui.Field<Guid?>(control, "_savedDocumentId").Value);
                    // The new line's total is 5 × 9.6 = 48, and the invoice total is raised by the
                    // same 48 below, so line and invoice totals still agree.
                    Ui.Field<System.ComponentModel.BindingList<ParsedLine>>(control, "_lines").Add(new ParsedLine
                        { Name = "Onions", Quantity = 5m, Unit = "kg", VatRate = 20m, UnitPriceWithoutVat = 8m, UnitPriceWithVat = 9.6m, TotalWithVat = 48m });
                    // RematchLines is private and is invoked by name.
                    Ui.Call(control, "RematchLines");
                    Ui.Field<ParsedInvoice>(control, "_invoice").TotalWithVat += 48m;
                    BackgroundJobsTests.Save(control);

                    // After the failed save the bar holds the error and offers to report it.
                    var bar = Ui.Field<ErrorOfferBar>(control, "_errorOffer");
                    Assert.True(bar.IsOffering);
                    // The summary starts with the operation name and then the exception type.
                    Assert.StartsWith("Invoice.Save - System.InvalidOperationException: ", bar.Summary);
                    var summary = bar.Summary;
                    string shownError = null;
                    // The bar's button opens the report dialog, whose panel carries the error
                    // summary.
                    Ui.AnswerDialogs(() => Press(bar, "ErrorOffer_Button"), form =>
                    {
                        if (!(form is ProblemReportDialog)) { form.Close(); return; }
                        shownError = Descendants(form).OfType<ProblemReportPanel>().Single().ErrorSummary;
                        FillAndSend(form, "The second save failed");
                    });

                    // The dialog shows exactly the summary that the bar held.
                    Assert.Equal(summary, shownError);
                    var report = server.Read(state => state.Reports.Values.Single().Payload);
                    Assert.Equal("error", (string)report["origin"]);
                    Assert.Equal(summary, (string)report["errorSummary"]);
                    // Once the report is sent, the bar stops offering.
                    Assert.False(bar.IsOffering);
                }
            }
        }

        [Fact]
        public void ReplyToASentReportIsShownOnTheLicenceAnswerAndMarkedSeen()
        {
            using (var sandbox = new PluginSandbox())
            using (var server = sandbox.StartBackend())
            {
                var control = new InvoiceImportControl();
                using (Ui.Host(control))
                {
                    // The report is sent first, so the server has a report id to attach the reply
                    // to.
                    ReportFromMoreMenu(control, "Totals were off by 0.40");
                    var reportId = server.Read(state => state.Reports.Keys.Single());
                    // WriteReply stores a reply on the server for that report id.
                    server.WriteReply(reportId, "Fixed in 1.0.1: the total is rounded once.");

                    // The licence answer names the reply; the tab's licence handler offers it.
                    string shown = null;
                    // The licence check is repeated until the server marks the reply as seen, so
                    // the reply dialog has had its chance to open.
                    Ui.AnswerDialogs(() => BackgroundJobsTests.CheckLicenceUntil(
                        () => server.Read(state => state.Reports[reportId].SeenRepliedAt != null)), form =>
                    {
                        // Joins the text of every control in the reply dialog, so both the reply
                        // and the original comment can be found in one string.
                        if (form is ReportReplyDialog) shown = string.Join("|", Descendants(form).Select(child => child.Text));
                        form.Close();
                    });

                    Assert.Contains("Fixed in 1.0.1: the total is rounded once.", shown);
                    Assert.Contains("Totals were off by 0.40", shown);
                }
            }
        }
    }
}
