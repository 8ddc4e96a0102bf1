/*
 * Handles the file side of the invoice import screen: picking or dropping files, queuing them,
 * loading one into the review form, recognizing it through the backend, and reopening records from
 * local history. Files pass through QueueFiles, which filters them and records each upload in
 * history, into the import queue. LoadNextQueuedFile then brings items into the form through
 * LoadQueuedItem and LoadFile. The current file lives in shared fields (_selectedPath,
 * _selectedDocument, _selectedFileName, _selectedMimeType, _historyEntryId) that every loader sets
 * and ResetReviewForm clears. History writes are best effort: a failure at most changes the status
 * text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using InvoiceAI.Application;
using InvoiceAI.Application.Importing;
using InvoiceAI.Application.Notices;
using InvoiceAI.Application.Recognition;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.History;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Infrastructure.Update;

namespace InvoiceAI.Presentation.Import;

public sealed partial class InvoiceImportControl : UserControl, IDiscountPromptView
{
    /// <summary>
    /// Every button is disabled while busy or with no invoice bound. Bulk creation also needs at
    /// least one selected line that is neither ready nor crossed out.
    /// </summary>
    private void UpdateCreateProductAvailability()
    {
        // Search and inline creation both begin from the row currently focused in the table; they are
        // independent of each other (searching picks an existing product, creation makes a new one).
        _createProductButton.Enabled = !_isBusy
                                       && _invoice != null
                                       && _itemsView.GetFocusedRow() is ParsedLine;
        _searchProductButton.Enabled = _createProductButton.Enabled;
        _createSelectedProductsButton.Enabled = !_isBusy
                                                && _invoice != null
                                                && GetSelectedLines().Any(line => !line.IsReady && !line.CrossedOut);
        _deleteLinesButton.Enabled = !_isBusy && _invoice != null && GetSelectedLines().Count > 0;
        _addLineButton.Enabled = !_isBusy && _invoice != null;
    }

    private void SelectFile()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = Localization.Strings.Get("FileDialog_Filter"),
            CheckFileExists = true,
            Multiselect = true
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // Every picked path goes through QueueFiles, so files chosen here get the same
            // filtering and confirmation as dropped ones.
            QueueFiles(dialog.FileNames);
        }
    }

    /// <summary>
    /// Pulls items until one loads. An item that fails to load is completed and the loop moves on,
    /// so one missing file does not block the rest. requiresRecognition is false for an item that
    /// was already recognized in the background.
    /// </summary>
    private bool LoadNextQueuedFile(out bool requiresRecognition)
    {
        requiresRecognition = false;
        while (_importQueue.TryStartNextItem(out var item))
        {
            if (LoadQueuedItem(item))
            {
                requiresRecognition = item.Status != InvoiceQueueItemStatus.Recognized;
                UpdateQueueCaption();
                return true;
            }

            _importQueue.CompleteActive();
        }

        UpdateQueueCaption();
        return false;
    }

    private void QueueFiles(IEnumerable<string> paths)
    {
        // Filtering happens before any prompt. Blank, missing, already queued, unsupported and
        // oversize paths are dropped, and repeats are removed ignoring case, so C:\a.pdf and
        // C:\A.PDF collapse to one path.
        var eligible = (paths ?? Enumerable.Empty<string>())
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path) && !_importQueue.Contains(path))
            .Where(path => GuessMimeType(path) != null && new FileInfo(path).Length <= MaxUploadBytes)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (eligible.Length == 0)
        {
            return;
        }

        // && binds tighter than ||, so the prompt appears for an unsaved bound invoice or for any
        // active queue item. Confirming defers the active item with its current invoice before the
        // new files go in.
        if (_invoice != null && !_invoiceSaved || _importQueue.HasActive)
        {
            if (MessageBox.Show(this,
                    Localization.Strings.Get("Queue_ReturnConfirm"),
                    Localization.Strings.Get("Queue_AddFilesTitle"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            _importQueue.DeferActive(_invoice);
        }

        try
        {
            // BuildQueueItems is lazy and only runs here inside the try, so its file reads and
            // history writes are covered by the catch.
            var entries = BuildQueueItems(eligible).ToArray();
            // Files can vanish between filtering and building, which leaves nothing to enqueue.
            if (entries.Length == 0)
            {
                return;
            }

            _importQueue.Enqueue(entries);
            UpdateQueueCaption();
            // The added-files message is set only when a queued item actually opened in the form.
            if (LoadNextQueuedFile(out _))
            {
                _status.Text = entries.Length == 1
                    ? Localization.Strings.Get("Queue_FileAdded")
                    : Localization.Strings.Format("Queue_FilesAdded", entries.Length);
            }
        }
        catch (Exception)
        {
            _status.Text = Localization.Strings.Get("Queue_SaveFailed");
        }
    }

    /// <summary>
    /// Repeats the eligibility checks at enumeration time, so a file that vanished or changed after
    /// QueueFiles filtered it is still skipped. The HashSet drops case-insensitive repeats within
    /// this batch.
    /// </summary>
    private IEnumerable<InvoiceQueueItem> BuildQueueItems(IEnumerable<string> paths)
    {
        var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || !selected.Add(path) || _importQueue.Contains(path))
            {
                continue;
            }

            var mimeType = GuessMimeType(path);
            if (mimeType == null || new FileInfo(path).Length > MaxUploadBytes)
            {
                continue;
            }

            Guid? historyId = null;
            // A failed history write leaves historyId null. The file is still queued, but later
            // history updates for it are skipped because they need an id.
            try
            {
                var bytes = File.ReadAllBytes(path);
                historyId = _history.RecordUpload(bytes, Path.GetFileName(path), mimeType).Id;
            }
            catch
            {
                // The queue item still owns the file path until it is successfully recognized or saved.
            }

            yield return new InvoiceQueueItem
            {
                Path = path,
                HistoryEntryId = historyId,
                QueuedAtUtc = DateTimeOffset.UtcNow,
            };
        }
    }

    /// <summary>
    /// Replaces the form's file. recordHistory is false for queued items, whose history entry was
    /// created when they were queued.
    /// </summary>
    private bool LoadFile(string path, bool recordHistory = true)
    {
        try
        {
            // Size and type are checked again at load, because a queued file may have changed on
            // disk since it was queued.
            if (new FileInfo(path).Length > MaxUploadBytes)
            {
                _status.Text = Localization.Strings.Format("Upload_TooLarge", Path.GetFileName(path));
                return false;
            }

            var loadedMimeType = GuessMimeType(path);
            if (loadedMimeType == null)
            {
                _status.Text = Localization.Strings.Format("Upload_UnsupportedFormat", Path.GetFileName(path));
                return false;
            }

            // The bytes are read before any field changes, so a read failure leaves the previous
            // file's fields in place and only sets the open-failed status.
            var loadedBytes = File.ReadAllBytes(path);
            _selectedPath = path;
            _selectedDocument = loadedBytes;
            _selectedFileName = Path.GetFileName(path);
            _selectedMimeType = loadedMimeType;
            // Cleared before recording, so a failed history write never leaves the previous file's
            // entry id attached to this file.
            _historyEntryId = null;
            string historyError = null;
            try
            {
                if (recordHistory)
                {
                    _historyEntryId = _history.RecordUpload(loadedBytes, _selectedFileName, _selectedMimeType).Id;
                }
            }
            catch (Exception)
            {
                historyError = Localization.Strings.Get("History_SaveFailed");
            }
            ClearInvoice();
            _filePath.Text = _selectedPath;
            LoadPreview();
            UpdateRecognizeAvailability();
            _clearCurrentButton.Enabled = true;
            // A history failure still lets the file open; its warning is the only status text left
            // once loading ends.
            _status.Text = historyError ?? string.Empty;
            return true;
        }
        catch (Exception)
        {
            _status.Text = Localization.Strings.Get("File_OpenFailed");
            return false;
        }
    }

    /// <summary>
    /// LoadFile clears the history id, so this restores the id the item got when queued. An invoice
    /// recognized in the background is bound and written to that same entry.
    /// </summary>
    private bool LoadQueuedItem(InvoiceQueueItem item)
    {
        if (item == null || !LoadFile(item.Path, recordHistory: false))
        {
            return false;
        }

        _historyEntryId = item.HistoryEntryId;
        if (item.Status == InvoiceQueueItemStatus.Recognized && item.Invoice != null)
        {
            BindInvoice(item.Invoice);
            TryRecordRecognition();
            _status.Text = Localization.Strings.Get("Queue_AlreadyRecognized");
        }
        else if (item.Status == InvoiceQueueItemStatus.Failed)
        {
            _status.Text = Localization.Strings.Get("Queue_BackgroundFailed");
        }

        _clearCurrentButton.Enabled = true;
        return true;
    }

    /// <summary>
    /// Refuses while busy and asks before dropping an unsaved invoice. On yes, the active queue
    /// item is completed rather than deferred, and the form is reset.
    /// </summary>
    private bool ConfirmDiscardCurrentInvoice()
    {
        if (_isBusy)
        {
            _status.Text = Localization.Strings.Get("Busy_WaitToClear");
            return false;
        }

        if (_invoice != null && !_invoiceSaved && MessageBox.Show(this,
                Localization.Strings.Get("Clear_ConfirmMessage"),
                Localization.Strings.Get("Clear_ConfirmTitle"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return false;
        }

        _importQueue.CompleteActive();
        ResetReviewForm();
        return true;
    }

    private void ClearCurrentInvoice()
    {
        if (!ConfirmDiscardCurrentInvoice())
        {
            return;
        }

        // After clearing, the next queued item opens automatically, and the status tells whether
        // it still needs recognition.
        if (LoadNextQueuedFile(out var requiresRecognition))
        {
            _status.Text = requiresRecognition
                ? Localization.Strings.Get("Queue_OpenedNeedsRecognition")
                : Localization.Strings.Get("Queue_OpenedAlreadyRecognized");
        }
        else
        {
            _status.Text = Localization.Strings.Get("Import_Cleared");
            // A next file still being read in the background is opened once the reading ends.
            _advanceWhenPrefetchCompletes = _importQueue.Count > 0;
        }

        UpdateQueueCaption();
    }

    private void ResetReviewForm()
    {
        ClearInvoice();
        _selectedPath = null;
        _selectedDocument = null;
        _selectedFileName = null;
        _selectedMimeType = null;
        _historyEntryId = null;
        _filePath.Text = string.Empty;
        LoadPreview();
        UpdateRecognizeAvailability();
        _clearCurrentButton.Enabled = false;
    }

    /// <summary>
    /// The dialog is handed the shared queue, so the caption is refreshed afterwards even when the
    /// dialog is cancelled.
    /// </summary>
    private void ShowQueue()
    {
        using (var dialog = new InvoiceQueueDialog(_importQueue))
        {
            if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                OpenQueuedItem(dialog.SelectedPath);
            }
        }

        UpdateQueueCaption();
    }

    /// <summary>
    /// Switching defers the active item with its current invoice, while
    /// ConfirmDiscardCurrentInvoice completes it. If activation or loading fails, the form stays
    /// reset.
    /// </summary>
    private void OpenQueuedItem(string path)
    {
        if (_isBusy)
        {
            _status.Text = Localization.Strings.Get("Busy_WaitToSwitch");
            return;
        }

        // The question is asked only when an item is active; a form showing a history record with
        // no active item is replaced without asking.
        if (_importQueue.HasActive && MessageBox.Show(this,
                Localization.Strings.Get("Queue_SwitchConfirm"),
                Localization.Strings.Get("Queue_SwitchTitle"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        if (_importQueue.HasActive)
        {
            _importQueue.DeferActive(_invoice);
        }

        ResetReviewForm();
        if (!_importQueue.TryActivate(path, out var item) || !LoadQueuedItem(item))
        {
            _status.Text = Localization.Strings.Get("Queue_OpenSelectedFailed");
            return;
        }

        if (item.Status != InvoiceQueueItemStatus.Recognized)
        {
            _status.Text = Localization.Strings.Get("Queue_OpenedNeedsRecognitionShort");
        }
    }

    private void ShowInstructions()
    {
        Presentation.Shared.PluginHelp.Show(this);
    }

    private void UpdateQueueCaption()
    {
        _queueButton.Text = Localization.Strings.Format("Import_QueueButtonFormat", _importQueue.Count);
        _queueButton.Visible = _importQueue.Count > 0;
    }

    /// <summary>
    /// Retention comes from the current company's settings, and zero or less turns pruning off.
    /// Example: 7 passes a seven-day limit to PruneExpired.
    /// </summary>
    private void PruneQueue()
    {
        var days = InvoiceSettings.Load(CurrentCompany.Id).QueueRetentionDays;
        if (days > 0)
        {
            _importQueue.PruneExpired(TimeSpan.FromDays(days));
        }
    }

    private void AttachFileDrop(Control control)
    {
        control.AllowDrop = true;
        // Only file drops get the Copy effect; anything else gets None, so DragDrop never fires
        // and nothing reaches QueueFiles.
        control.DragEnter += (sender, args) =>
            args.Effect = args.Data != null && args.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        control.DragDrop += (sender, args) =>
        {
            // A payload that is not a file list becomes null, which QueueFiles treats as empty.
            var paths = args.Data?.GetData(DataFormats.FileDrop) as string[];
            QueueFiles(paths);
        };
    }

    /// <summary>
    /// An async void method cannot be awaited, so exceptions from the dialog, from loading or from
    /// recognition are caught here and only shown in the status bar.
    /// </summary>
    private async void ShowHistory()
    {
        try
        {
            using (var dialog = new InvoiceHistoryDialog(_history))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK && dialog.SelectedDocument != null)
                {
                    LoadHistoryDocument(dialog.SelectedDocument);
                    // Recognition runs again only after the history document is bound, so it sends
                    // the stored media bytes.
                    if (dialog.RerunRecognition)
                    {
                        await RecognizeAsync();
                    }
                }
                return;
            }
        }
        catch (Exception exception)
        {
            _status.Text = Localization.Strings.Format("History_OpenFailed", UserFacingError.Describe(exception, Localization.Strings.Get("History_OpenFailedFallback")));
            return;
        }
    }

    /// <summary>
    /// A history record has no file path. The media bytes come from history and _selectedPath stays
    /// null, which RecognizeAsync handles by using _selectedDocument.
    /// </summary>
    private void LoadHistoryDocument(InvoiceHistoryDocument document)
    {
        // An active queue item is deferred with its invoice before the form is overwritten.
        if (_importQueue.HasActive)
        {
            _importQueue.DeferActive(_invoice);
        }

        ClearInvoice();
        _selectedPath = null;
        _selectedDocument = document.Media;
        _selectedFileName = document.Entry.FileName;
        _selectedMimeType = document.Entry.MimeType;
        _historyEntryId = document.Entry.Id;
        _filePath.Text = Localization.Strings.Format("History_FileNameSuffix", document.Entry.FileName);
        LoadPreview();
        UpdateRecognizeAvailability();
        if (document.Entry.Invoice != null)
        {
            BindInvoice(document.Entry.Invoice);
            // A saved record comes back with its document id and every line marked as sent. Any
            // other status with an invoice opens as an unsaved recognized invoice.
            _invoiceSaved = document.Entry.Status == InvoiceHistoryStatus.Saved;
            if (_invoiceSaved)
            {
                _savedDocumentId = document.Entry.SyrveDocumentId;
                foreach (var line in _lines)
                {
                    line.SentToSyrve = true;
                }
            }
            _saveDraftButton.Enabled = true;
            _status.Text = Localization.Strings.Get("History_RecordOpened");
        }
        else
        {
            _status.Text = Localization.Strings.Get("History_FileReady");
        }
    }

    private void TryRecordRecognition()
    {
        TryRecordRecognition(_historyEntryId, _invoice);
    }

    /// <summary>
    /// Needs both an entry id and an invoice. A failed write only replaces the status text, so the
    /// invoice just recognized stays usable.
    /// </summary>
    private void TryRecordRecognition(Guid? historyEntryId, ParsedInvoice invoice)
    {
        if (!historyEntryId.HasValue || invoice == null)
        {
            return;
        }

        try
        {
            _history.RecordRecognition(historyEntryId.Value, invoice);
        }
        catch (Exception)
        {
            _status.Text = Localization.Strings.Get("History_CompletedNotUpdated");
        }
    }

    private void TryRecordRecognitionFailure(string error)
    {
        TryRecordRecognitionFailure(_historyEntryId, error);
    }

    /// <summary>
    /// Errors here are swallowed, so the recognition error already in the status text is kept.
    /// </summary>
    private void TryRecordRecognitionFailure(Guid? historyEntryId, string error)
    {
        if (!historyEntryId.HasValue)
        {
            return;
        }

        try
        {
            _history.RecordFailure(historyEntryId.Value, error);
        }
        catch
        {
        }
    }

    private void TryRecordRecognitionStarted(Guid? historyEntryId)
    {
        if (!historyEntryId.HasValue)
        {
            return;
        }

        try
        {
            _history.RecordRecognitionStarted(historyEntryId.Value);
        }
        catch
        {
            // Retry diagnostics are useful, but a failed local write should not stop OCR.
        }
    }

    /// <summary>
    /// Guards run in a fixed order: file, activation, company selection, reactivation, company
    /// mismatch, license and MIME type. A failing guard only sets the status and returns before
    /// anything is recorded in history or the queue.
    /// </summary>
    private async Task RecognizeAsync()
    {
        if (_selectedDocument == null && string.IsNullOrEmpty(_selectedPath))
        {
            _status.Text = Localization.Strings.Get("Recognize_NoFileSelected");
            return;
        }

        var settings = InvoiceSettings.Load(CurrentCompany.Id);
        if (string.IsNullOrWhiteSpace(settings.OrganizationId)
            || string.IsNullOrWhiteSpace(settings.OrganizationApiKey))
        {
            _status.Text = Localization.Strings.Get("Activation_NotActivated");
            return;
        }

        if (settings.RequiresCompanySelection(CurrentCompany.Id))
        {
            _status.Text = Localization.Strings.Get("Activation_CompanySelectionRequired");
            return;
        }

        if (settings.NeedsCompanyReactivation())
        {
            _status.Text = Localization.Strings.Get("Activation_NeedsCompanyReactivation");
            return;
        }

        if (settings.HasCompanyMismatch(CurrentCompany.Id))
        {
            _status.Text = Localization.Strings.Get("Activation_CompanyMismatch");
            return;
        }

        if (!await EnsureLicenseAllowsOcrAsync())
        {
            return;
        }

        // A history record brings its stored MIME type; a plain path falls back to guessing from
        // the path.
        var mimeType = _selectedMimeType ?? GuessMimeType(_selectedPath);
        if (mimeType == null)
        {
            _status.Text = Localization.Strings.Get("File_UnsupportedFormat");
            return;
        }

        // The start is recorded before the request, so an attempt that later fails still shows
        // when it began.
        TryRecordRecognitionStarted(_historyEntryId);
        _importQueue.RecordActiveRecognitionStarted();

        SetBusy(true, Localization.Strings.Get("Recognize_Busy"));
        try
        {
            // In-memory bytes take precedence, so a document opened from history is sent without
            // any file path.
            var bytes = _selectedDocument ?? File.ReadAllBytes(_selectedPath);
            var client = new BackendClient(settings.BackendBaseUrl, settings.OrganizationApiKey);
            var service = new OcrRecognitionService(client, settings.OrganizationId);
            // No token that could cancel the request is passed, so it cannot be cancelled from
            // this form.
            var job = await service.RecognizeAsync(bytes, _selectedFileName ?? Path.GetFileName(_selectedPath), mimeType, CancellationToken.None);
            BindInvoice(_resultMapper.Map(job.Result));
            TryRecordRecognition();
            _importQueue.RecordActiveRecognition(_invoice);
            _status.Text = Localization.Strings.Get("Recognize_Done");
            // Only after a success: prefetching of later queue items starts, and the budget
            // indicator refresh runs without being awaited.
            StartBackgroundPrefetch();
            RefreshOcrBudgetIndicatorAsync();
        }
        catch (BackendException exception)
        {
            // Backend errors are reworded for the status. History keeps the raw backend message,
            // while the queue gets the reworded text.
            _status.Text = DescribeRecognitionFailure(exception.Message);
            TryRecordRecognitionFailure(exception.Message);
            _importQueue.RecordActiveFailure(_status.Text);
        }
        catch (Exception exception)
        {
            _status.Text = Localization.Strings.Format("Recognize_Failed", UserFacingError.Describe(exception, Localization.Strings.Get("Recognize_FailedFallback")));
            var error = _status.Text;
            TryRecordRecognitionFailure(error);
            _importQueue.RecordActiveFailure(error);
        }
        finally
        {
            SetBusy(false, null);
        }
    }

    /// <summary>
    /// Repeats RecognizeAsync's activation checks, each with its own indicator text and colour. Any
    /// failure of the budget request just empties the text.
    /// </summary>
    private async Task RefreshOcrBudgetIndicatorAsync()
    {
        var settings = InvoiceSettings.Load(CurrentCompany.Id);
        if (string.IsNullOrEmpty(settings.OrganizationApiKey))
        {
            _ocrBudgetIndicator.Text = Localization.Strings.Get("Activation_NotActivated");
            _ocrBudgetIndicator.ForeColor = Color.DarkOrange;
            return;
        }

        if (settings.RequiresCompanySelection(CurrentCompany.Id))
        {
            _ocrBudgetIndicator.Text = Localization.Strings.Get("Activation_CompanySelectionRequired");
            _ocrBudgetIndicator.ForeColor = Color.Firebrick;
            return;
        }

        if (settings.NeedsCompanyReactivation())
        {
            _ocrBudgetIndicator.Text = Localization.Strings.Get("Activation_NeedsCompanyReactivation");
            _ocrBudgetIndicator.ForeColor = Color.Firebrick;
            return;
        }

        if (settings.HasCompanyMismatch(CurrentCompany.Id))
        {
            _ocrBudgetIndicator.Text = Localization.Strings.Get("Activation_CompanyMismatch");
            _ocrBudgetIndicator.ForeColor = Color.Firebrick;
            return;
        }

        // Notices are announced only after a successful budget read, and outside the try, so an
        // error from them is not hidden by the catch.
        var announce = false;
        try
        {
            var client = new BackendClient(
                settings.BackendBaseUrl,
                settings.OrganizationApiKey);
            var budget = await client.GetOcrBudgetStatusAsync();
            _lastBudget = budget;
            announce = true;
            _ocrBudgetIndicator.ToolTip = PluginNoticeBuilder.UpgradeSentence(budget.Upgrade);
            if (budget.Tariff != null)
            {
                ApplyTariffIndicator(budget.Tariff);
            }
            else if (budget.Unlimited)
            {
                _ocrBudgetIndicator.Text = Localization.Strings.Get("Import_OcrBudgetUnlimited");
                _ocrBudgetIndicator.ForeColor = Color.SeaGreen;
            }
            else
            {
                // Colour follows the share of the daily budget left. With a 10 USD budget, 2 left
                // gives 0.2 and orange, 5 left gives green, and 0 or less gives red. A zero daily
                // budget counts as share 0, so any positive remainder shows orange.
                var remaining = budget.RemainingTodayUsd ?? 0;
                _ocrBudgetIndicator.Text = Localization.Strings.Format("Import_OcrBudgetRemaining", remaining);
                var fraction = budget.DailyBudgetUsd > 0 ? remaining / budget.DailyBudgetUsd : 0;
                _ocrBudgetIndicator.ForeColor = remaining <= 0
                    ? Color.Firebrick
                    : fraction <= 0.2
                        ? Color.DarkOrange
                        : Color.SeaGreen;
            }
        }
        catch
        {
            _ocrBudgetIndicator.Text = string.Empty;
        }

        if (announce)
        {
            AnnounceNotices();
        }
    }

    private void ApplyTariffIndicator(OcrTariffStatus tariff)
    {
        _ocrBudgetIndicator.Text = Presentation.Shared.TariffStatusPresentation.IndicatorText(tariff, DateTimeOffset.UtcNow);
        _ocrBudgetIndicator.ForeColor = Presentation.Shared.TariffStatusPresentation.Color(tariff);
    }

    /// <summary>
    /// Does nothing unless the company is fully activated, and every failure is swallowed.
    /// </summary>
    private async Task CheckAndApplyPluginUpdateAsync()
    {
        var settings = InvoiceSettings.Load(CurrentCompany.Id);
        if (string.IsNullOrEmpty(settings.OrganizationApiKey)
            || settings.RequiresCompanySelection(CurrentCompany.Id)
            || settings.NeedsCompanyReactivation()
            || settings.HasCompanyMismatch(CurrentCompany.Id))
        {
            return;
        }

        try
        {
            var client = new BackendClient(
                settings.BackendBaseUrl,
                settings.OrganizationApiKey);
            var updater = new PluginUpdateService();
            var status = await updater.CheckForUpdateAsync(client);
            if (!status.UpdateAvailable)
            {
                return;
            }

            var result = await updater.DownloadAndApplyAsync(
                client,
                status,
                PluginUpdateService.ResolvePluginsDirectory());
            // The notice appears only after a successful apply, with the changelog as its tooltip
            // when there is one.
            if (result.Success)
            {
                _updateNotice.Text = Localization.Strings.Format("Import_UpdateApplied", result.Version);
                _updateNotice.ToolTip = string.IsNullOrWhiteSpace(result.Changelog)
                    ? null
                    : Localization.Strings.Get("Settings_UpdateChangelogPrefix") + Environment.NewLine + result.Changelog;
            }
        }
        catch
        {
            // Updates are best-effort; never disturb the cashier's POS session.
        }
    }

    /// <summary>
    /// Blank input gives the not-started text. Either credential phrase, found anywhere in the
    /// message and ignoring case, gives access revoked. Anything else is wrapped with its detail.
    /// </summary>
    private static string DescribeRecognitionFailure(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return Localization.Strings.Get("Recognize_NotStarted");
        }

        if (message.IndexOf("invalid plugin credentials", StringComparison.OrdinalIgnoreCase) >= 0
            || message.IndexOf("invalid or expired credentials", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return Localization.Strings.Get("Recognize_AccessRevoked");
        }

        return Localization.Strings.Format("Recognize_NotStartedDetail", UserFacingError.Describe(message, Localization.Strings.Get("Recognize_FailedFallback")));
    }

    /// <summary>
    /// At most one prefetch runs at a time: none starts after cancellation or while an earlier run
    /// is still going. The task is stored, not awaited.
    /// </summary>
    private void StartBackgroundPrefetch()
    {
        if (_prefetchCancellation.IsCancellationRequested || _prefetchTask != null && !_prefetchTask.IsCompleted)
        {
            return;
        }

        _prefetchTask = PrefetchQueuedInvoicesAsync(_prefetchCancellation.Token);
    }
}
