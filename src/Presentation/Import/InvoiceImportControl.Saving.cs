/*
 * Saves the parsed invoice to Syrve, either as a new document or by appending lines to an existing
 * one, and then does the shared bookkeeping after a save. Both save paths build draft lines from
 * `_invoice`, reading the packaging-quantity setting for the current company at save time. Each
 * then marks the control busy, calls the gateway and passes the result to `OnInvoiceSaved`.
 * `OnInvoiceSaved` stores the document id, flags the sent lines, clears undo and feeds learning,
 * history, feedback and reconciliation. The learning, history, feedback and reconciliation steps
 * each catch their own exceptions, so a failure there only leaves a status message or a log
 * warning. `CountActiveTime` adds editing time only while an unsaved invoice is on screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using InvoiceAI.Application;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Application.Feedback;
using InvoiceAI.Application.Importing;
using InvoiceAI.Application.Matching;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.AliasDictionary;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Syrve;
using Resto.UI.Common;

using AppStrings = InvoiceAI.Localization.Strings;
using InvoiceAI.Infrastructure.Feedback;
using InvoiceAI.Infrastructure.Update;

namespace InvoiceAI.Presentation.Import
{
    public sealed partial class InvoiceImportControl : UserControl, IDiscountPromptView
    {
        /// <summary>
        /// Static readonly, so the localized caption is read once, when the class is first used,
        /// and stays in that language afterwards.
        /// </summary>
        private static readonly string SearchOtherProduct = AppStrings.Get("Sentinel_OtherProduct");
        private static readonly SyrveSupplier SearchOtherSupplier = new SyrveSupplier(Guid.Empty, AppStrings.Get("Sentinel_OtherSupplier"));
        private static readonly TimeSpan CatalogFreshFor = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Holds property names taken through `nameof`, so renaming a `ParsedLine` property keeps
        /// this set in step. Lookups are ordinal and case-sensitive.
        /// </summary>
        private static readonly HashSet<string> EditedAmountColumns = new HashSet<string>(StringComparer.Ordinal)
        {
            nameof(ParsedLine.UnitPriceWithoutVat), nameof(ParsedLine.UnitPriceWithVat),
            nameof(ParsedLine.TotalWithoutVat), nameof(ParsedLine.TotalWithVat),
            nameof(ParsedLine.VatRate), nameof(ParsedLine.VatAmount)
        };

        /// <summary>
        /// Holds quantity, both unit prices and VAT rate. Totals and the VAT amount are left out of
        /// this set.
        /// </summary>
        private static readonly HashSet<string> FillableNumericColumns = new HashSet<string>(StringComparer.Ordinal)
        {
            nameof(ParsedLine.Quantity), nameof(ParsedLine.UnitPriceWithoutVat),
            nameof(ParsedLine.UnitPriceWithVat), nameof(ParsedLine.VatRate)
        };

        private static readonly Color Divider = Color.FromArgb(150, 158, 174);
        private static readonly Color LegendMatched = Color.FromArgb(236, 247, 236);
        private static readonly Color LegendNotFound = Color.FromArgb(252, 235, 235);
        private static readonly Color LegendNeedsConfirmation = Color.FromArgb(250, 238, 218);
        private static readonly Color LegendSuspiciousPackage = Color.FromArgb(255, 180, 180);
        private static readonly Color LegendCrossedOut = Color.FromArgb(255, 250, 200);

        /// <summary>
        /// If `Save` throws, `OnInvoiceSaved` never runs. No line is marked as sent, and the undo
        /// history is kept.
        /// </summary>
        private SavedIncomingInvoice CreateDocument(SyrveSupplier supplier, SyrveStore headerStore, SyrveConception conception, IReadOnlyList<ParsedLine> justSent)
        {
            // A missing supplier is passed as `Guid.Empty`, while a missing store or conception is
            // passed as null.
            var draft = _draftBuilder.Build(_invoice, _invoiceDate.DateTime, supplier?.Id ?? Guid.Empty, headerStore?.Id, conception?.Id,
                _singleStore.Checked, _postImmediately.Checked, InvoiceSettings.Load(CurrentCompany.Id).SendPackagingQuantities);
            SetBusy(true, AppStrings.Get("Invoice_CreateBusy"));
            var saved = _invoiceGateway.Save(draft);
            OnInvoiceSaved(saved, supplier, headerStore, justSent, draft.Lines);
            return saved;
        }

        /// <summary>
        /// Sends only `newLines` to an existing document. Returns null when there is nothing to
        /// send, so callers must handle a null result.
        /// </summary>
        private SavedIncomingInvoice AppendNewLines(Guid documentId, SyrveSupplier supplier, SyrveStore headerStore, IReadOnlyList<ParsedLine> newLines)
        {
            // An empty list stops here with a status text and a message box, before any gateway
            // call.
            if (newLines.Count == 0)
            {
                _status.Text = AppStrings.Get("Invoice_NoNewLines");
                MessageBox.Show(this, AppStrings.Get("Invoice_NoNewLines"), "Invoice AI", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }

            var draftLines = _draftBuilder.BuildAppendLines(_invoice, newLines, _singleStore.Checked, headerStore?.Id, InvoiceSettings.Load(CurrentCompany.Id).SendPackagingQuantities);
            SetBusy(true, AppStrings.Get("Invoice_CreateBusy"));
            var saved = _invoiceGateway.AppendLines(documentId, draftLines);
            // `justSent` is `newLines` here, so only the appended lines are marked as sent. Lines
            // sent earlier keep their existing flag.
            OnInvoiceSaved(saved, supplier, headerStore, newLines, draftLines);
            return saved;
        }

        private void OnInvoiceSaved(SavedIncomingInvoice saved, SyrveSupplier supplier, SyrveStore headerStore, IReadOnlyList<ParsedLine> justSent, IReadOnlyList<IncomingInvoiceDraftLine> sentDraftLines)
        {
            // Setting `_invoiceSaved` also stops `CountActiveTime` from adding more time to the
            // session.
            _savedDocumentId = saved.DocumentId;
            _invoiceSaved = true;
            foreach (var line in justSent) line.SentToSyrve = true;
            ResetUndoStack();
            RememberSuccessfulImport(supplier, headerStore);
            TryRecordSavedInvoice(saved);
            // Line numbers are assigned before the feedback and ledger records are written, so
            // both see numbered lines.
            MatchFeedbackBuilder.AssignLineNumbers(_lines);
            RecordMatchFeedback(saved.DocumentId, justSent);
            RecordMatchLedger(saved.DocumentId, justSent, sentDraftLines);
            UpdateStepStates();
        }

        /// <summary>
        /// For example, posting on 5 March with 12 items produces the success text with
        /// "05.03.2024", the posted-status word and 12. A warnings suffix is added only when the
        /// validation summary has visible text.
        /// </summary>
        private static string BuildSaveMessage(bool postImmediately, DateTime invoiceDate, SavedIncomingInvoice saved)
        {
            var mode = AppStrings.Get(postImmediately ? "Invoice_StatusPosted" : "Invoice_StatusDraftShort");
            var message = AppStrings.Format("Invoice_SuccessBody", saved.DocumentNumber, invoiceDate.ToString("dd.MM.yyyy"), mode, saved.ItemCount);
            if (!string.IsNullOrWhiteSpace(saved.ValidationSummary))
                message += AppStrings.Format("Invoice_SuccessWarningsSuffix", saved.ValidationSummary);
            return message;
        }

        private void TryOpenCreatedInvoice(Guid documentId)
        {
            // The document is already saved when this runs, so a failure to open it is reported in
            // the status bar and not rethrown.
            try { StoreCommonInstance.INSTANCE.OpenIncomingInvoice(documentId); }
            catch (Exception ex)
            {
                AppLog.Warn("Import", "the invoice could not be opened in Syrve", ex);
                _status.Text = AppStrings.Format("Invoice_OpenInSyrveFailed", UserFacingError.Describe(ex, AppStrings.Get("Invoice_OpenInSyrveFailedFallback")));
            }
        }

        private void TryRecordSavedInvoice(SavedIncomingInvoice document)
        {
            // Without a history entry for this import there is nothing to update, so the call is
            // skipped.
            if (!_historyEntryId.HasValue) return;
            try { _history.RecordSaved(_historyEntryId.Value, document, _postImmediately.Checked, _invoice); }
            catch (Exception) { _status.Text = AppStrings.Get("Invoice_HistoryNotUpdated"); }
        }

        /// <summary>
        /// Prefers the supplier name parsed from the invoice and falls back to the selected Syrve
        /// supplier. Returns null when neither is available.
        /// </summary>
        private string CurrentSupplierName() =>
            !string.IsNullOrWhiteSpace(_invoice?.Supplier)
                ? _invoice.Supplier
                : GetSelectedReference<SyrveSupplier>(_syrveSupplier)?.Name;

        private void RecordMatchFeedback(Guid documentId, IReadOnlyList<ParsedLine> sentLines)
        {
            try
            {
                // `AllLines` copies the whole grid, and `SentLines` holds only this save's lines.
                // `FindProduct` hands over the matcher's lookup as a delegate.
                _feedbackRecorder.Record(InvoiceSettings.Load(CurrentCompany.Id).OrganizationId, new FeedbackSubmission
                {
                    InvoiceId = documentId,
                    SupplierName = CurrentSupplierName(),
                    PluginVersion = PluginUpdateService.CurrentVersion.ToString(),
                    MatcherVersion = MatcherVersion.For(AliasDictionaryHub.Shared.Mode, _matcher.ReadyRule),
                    DictionaryVersion = AliasDictionaryHub.Shared.Version,
                    Session = _session.Snapshot(),
                    AllLines = _lines.ToList(),
                    SentLines = sentLines,
                    FindProduct = _matcher.Find
                });
            }
            catch (Exception ex) { AppLog.Warn("Feedback", "could not record the matching feedback", ex); }
        }

        private void RecordMatchLedger(Guid documentId, IReadOnlyList<ParsedLine> sentLines, IReadOnlyList<IncomingInvoiceDraftLine> sentDraftLines)
        {
            try
            {
                _reconciliation.Recorder.Record(InvoiceSettings.Load(CurrentCompany.Id).OrganizationId, documentId, sentLines, sentDraftLines);
            }
            catch (Exception ex) { AppLog.Warn("Reconciliation", "could not record the saved lines", ex); }
        }

        private void CountActiveTime()
        {
            // The tick is moved forward before the early return. Time spent while hidden, saved or
            // without an invoice is therefore dropped instead of being counted on the next call.
            var now = DateTime.UtcNow;
            var elapsed = now - _lastActivityTick;
            _lastActivityTick = now;
            if (_invoice == null || _invoiceSaved || IsDisposed || !UserIdle.IsShown(this)) return;
            // `ActivityRule` decides how much of the elapsed time counts, based on idle time and
            // whether the window is in the foreground.
            _session.AddActive(ActivityRule.Counted(elapsed, UserIdle.IdleFor(), UserIdle.IsInForeground()));
        }

        private void RememberSuccessfulImport(SyrveSupplier supplier, SyrveStore headerStore)
        {
            // With no chosen supplier or no invoice there is nothing to learn from, so the call
            // returns silently.
            if (supplier == null || _invoice == null) return;
            try
            {
                _learning.Remember(supplier.Id, _invoice.Supplier, headerStore?.Id, _invoice.Items);
                // The sync object is optional. If it exists, it is woken so the new rules can be
                // shared.
                _orgMemorySync?.Wake();
            }
            catch (Exception) { _status.Text = AppStrings.Get("Invoice_RulesNotSaved"); }
        }
    }
}
