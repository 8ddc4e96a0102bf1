using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using InvoiceAI.Application;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Application.Importing;
using InvoiceAI.Application.Notices;
using InvoiceAI.Application.ProblemReports;
using InvoiceAI.Application.Recognition;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Licensing;
using InvoiceAI.Infrastructure.ProblemReports;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Localization;
using InvoiceAI.Presentation.ProblemReports;

namespace InvoiceAI.Presentation.Import
{
    /// <summary>
    /// The import tab's actions: sending the invoice, creating suppliers and products, searching a
    /// product, the licence gate and notices, background recognition of queued files, problem
    /// reports and surveys.
    /// </summary>
    public sealed partial class InvoiceImportControl : UserControl, IDiscountPromptView
    {
        // ---- Send -------------------------------------------------------------------

        /// <summary>
        /// Sends the invoice to the back office: a new document the first time, only the lines not
        /// yet sent once it exists. The total check runs first and may stop the save.
        /// </summary>
        private async Task SaveIncomingInvoiceAsync()
        {
            if (_invoice == null || _isBusy) return;
            _itemsView.CloseEditor();
            // Lines added or deleted on the grid live only in _lines, so the invoice is pointed at
            // them before anything is built from it.
            _invoice.Items = _lines.ToList();
            // Lines appended to a saved document are sent at their own amounts: the printed total
            // was checked, and any difference spread, on the first save.
            if (!_savedDocumentId.HasValue && !ResolveDocumentTotalBeforeSave()) return;

            var supplier = GetSelectedReference<SyrveSupplier>(_syrveSupplier);
            var headerStore = GetSelectedReference<SyrveStore>(_headerStore);
            var conception = GetSelectedReference<SyrveConception>(_conception);
            var postImmediately = _postImmediately.Checked;
            SavedIncomingInvoice saved = null;
            string status = null;
            SetBusy(true, Strings.Get("Invoice_CreateBusy"));
            try
            {
                // Lets the busy state paint before the back office is called.
                await Task.Yield();
                saved = _savedDocumentId.HasValue
                    ? AppendNewLines(_savedDocumentId.Value, supplier, headerStore, _lines.Where(line => !line.SentToSyrve).ToList())
                    : CreateDocument(supplier, headerStore, conception, InvoiceSendReadiness.LinesToSend(_lines).ToList());
                if (saved != null)
                {
                    status = BuildSaveMessage(postImmediately, _invoiceDate.DateTime, saved);
                    // The saved file leaves the queue; the invoice stays on screen, so lines added
                    // later are appended to the same document.
                    _importQueue.CompleteActive();
                    UpdateQueueCaption();
                }
            }
            catch (InvoiceDraftValidationException exception)
            {
                status = exception.Message;
                MessageBox.Show(this, exception.Message, "Invoice AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception exception)
            {
                status = Strings.Format("Invoice_SaveFailed", UserFacingError.Describe(exception, Strings.Get("Invoice_SaveFailedFallback")));
                ReportUnexpected("Invoice.Save", exception);
            }
            finally
            {
                SetBusy(false, status);
                _itemsView.RefreshData();
                UpdateSummary();
            }

            if (saved == null) return;
            MessageBox.Show(this, status, Strings.Get("Invoice_SavedTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            TryOpenCreatedInvoice(saved.DocumentId);
        }

        // ---- Suppliers and products -----------------------------------------------------

        /// <summary>
        /// Creates the recognised supplier in the back office through the routes the settings
        /// name, then reloads the references and selects it.
        /// </summary>
        private async Task CreateSupplierAsync()
        {
            if (_isBusy) return;
            SupplierDraft draft;
            using (var dialog = SupplierCreationDialog.Create(_invoice?.Supplier ?? _supplier.Text))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                draft = new SupplierDraft(dialog.SupplierName, dialog.TaxpayerIdNumber, dialog.SupplierCode);
            }

            string status = null;
            SetBusy(true, Strings.Get("Supplier_Creating"));
            try
            {
                var result = await SupplierCreationFlowFactory.Create(InvoiceSettings.Load(CurrentCompany.Id)).CreateAsync(draft);
                LoadCatalog();
                // The new supplier is selected only once the reloaded references list it.
                var created = Guid.TryParse(result.Supplier.Id, out var id)
                    ? _references.Suppliers.FirstOrDefault(item => item.Id == id)
                    : null;
                if (created != null)
                    _syrveSupplier.SelectedIndex = _syrveSupplier.Properties.Items.IndexOf(created);
                status = SupplierCreationStatus.Created(result, created?.Name);
            }
            catch (SupplierCreationException exception)
            {
                status = SupplierCreationStatus.Failed(exception);
                MessageBox.Show(this, status, Strings.Get("SupplierCreate_Title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception exception)
            {
                status = Strings.Format("Supplier_CreateFailed", UserFacingError.Describe(exception, Strings.Get("Supplier_CreateFailedFallback")));
                ReportUnexpected("Supplier.Create", exception);
            }
            finally
            {
                SetBusy(false, status);
                UpdateSupplierActions();
            }
        }

        private void CreateProductForFocusedLine()
        {
            if (_isBusy || !(_itemsView.GetFocusedRow() is ParsedLine line)) return;
            _itemsView.CloseEditor();
            try
            {
                // A close catalogue match is shown as a warning, so a duplicate is not created by
                // mistake.
                var nearest = _matcher.RankCandidates(line.Name, 1).FirstOrDefault();
                var similar = nearest.Key != null && nearest.Value >= _matcher.Threshold;
                using (var dialog = ProductCreationDialog.Create(line, similar ? nearest.Key : null, nearest.Value, LoadCreationOptions()))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    SetBusy(true, Strings.Get("Product_Creating"));
                    var product = CreateProduct(dialog.EnteredProductName, dialog.Group, dialog.Unit, dialog.Type);
                    ApplyProductChoice(line, product, OperatorChoice.CreatedNew());
                    SetBusy(false, Strings.Format("Product_Created", product.Name));
                }
            }
            catch (Exception exception)
            {
                SetBusy(false, Strings.Format("Product_CreateFailed", UserFacingError.Describe(exception, Strings.Get("Product_CreateFailedFallback"))));
                MessageBox.Show(this, _status.Text, "Invoice AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            AfterProductsCreated();
        }

        /// <summary>
        /// Creates one product per selected row of the batch dialog; a refused row is reported
        /// and the others still go ahead.
        /// </summary>
        private void CreateProductsForSelectedLines()
        {
            if (_isBusy) return;
            _itemsView.CloseEditor();
            var lines = GetSelectedLines().Where(line => !line.IsReady && !line.CrossedOut).ToList();
            if (lines.Count == 0)
            {
                _status.Text = Strings.Get("BatchCreate_NoLines");
                return;
            }

            IReadOnlyList<BatchProductCreationRow> rows;
            try
            {
                using (var dialog = BatchProductCreationDialog.Create(lines, LoadCreationOptions()))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    rows = dialog.SelectedRows;
                }
            }
            catch (Exception exception)
            {
                _status.Text = Strings.Format("Product_CreateFailed", UserFacingError.Describe(exception, Strings.Get("Product_CreateFailedFallback")));
                return;
            }

            var failures = new List<string>();
            var created = 0;
            SetBusy(true, Strings.Get("Product_Creating"));
            foreach (var row in rows)
            {
                try
                {
                    ApplyProductChoice(row.Source, CreateProduct(row.ProductName, row.Group, row.Unit, row.Type), OperatorChoice.CreatedNew());
                    created++;
                }
                catch (Exception exception)
                {
                    failures.Add(row.ProductName + ": " + UserFacingError.Describe(exception, Strings.Get("Product_CreateFailedFallback")));
                }
            }
            SetBusy(false, Strings.Format("BatchCreate_Done", created, rows.Count));
            if (failures.Count > 0)
                MessageBox.Show(this, string.Join(Environment.NewLine, failures), Strings.Get("BatchCreate_Title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            AfterProductsCreated();
        }

        private ProductCreationOptions LoadCreationOptions() => _productCreator.LoadOptions(SelectedProductTypes());

        /// <summary>
        /// The new product goes into the matcher at once, with the group and unit it was created
        /// under, so the line and later lines can be matched to it.
        /// </summary>
        private CatalogProduct CreateProduct(string name, Resto.Data.ProductGroup group, Resto.Data.MeasureUnit unit, Resto.Data.ProductType type)
        {
            var created = _productCreator.Create(name, group, unit, type);
            var product = new CatalogProduct(created.Id, created.Name, unit?.NameLocal, null, null, group?.NameLocal);
            _matcher.AddProduct(product);
            return product;
        }

        private void AfterProductsCreated()
        {
            _itemsView.RefreshData();
            UpdateSummary();
            MarkInvoiceChanged();
        }

        private void SearchProductForFocusedLine()
        {
            if (_isBusy || !(_itemsView.GetFocusedRow() is ParsedLine line)) return;
            _itemsView.CloseEditor();
            _session.ManualSearch();
            FinishProductSearch(line, ProductPicker.Show(this, _matcher, line.Name));
            UpdateSummary();
        }

        // ---- Recognition, licence and notices ---------------------------------------------

        /// <summary>
        /// Recognition needs a loaded file and an idle form. The licence is checked on the click,
        /// so a refusal is explained rather than hidden behind a disabled button.
        /// </summary>
        private void UpdateRecognizeAvailability()
        {
            _recognizeButton.Enabled = !_isBusy && (_selectedDocument != null || !string.IsNullOrEmpty(_selectedPath));
        }

        /// <summary>
        /// OCR runs only on an Active licence. A decision that does not allow it is checked again
        /// first, so a licence renewed a moment ago is seen at once.
        /// </summary>
        private async Task<bool> EnsureLicenseAllowsOcrAsync()
        {
            var decision = _licenseAllowsOcr ? LicenseMonitor.Current : null;
            if (!LicenseAccessPolicy.AllowsOcr(decision))
            {
                decision = await LicenseMonitor.CheckAsync();
                ApplyLicenseDecision(decision);
            }
            if (LicenseAccessPolicy.AllowsOcr(decision)) return true;

            _status.Text = LicenseAccessPolicy.Notice(decision, DateTimeOffset.Now) ?? Strings.Get("License_AccessBlockedFallback");
            return false;
        }

        /// <summary>
        /// The monitor raises Changed on a pool thread, so the decision is applied on the
        /// control's own thread. The survey and the report reply the answer names are offered
        /// one after another.
        /// </summary>
        private void HandleLicenseChanged(LicenseDecision decision)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    if (IsDisposed) return;
                    ApplyLicenseDecision(decision);
                    _ = SequentialOffers.RunAsync(
                        () => _surveys.OfferAsync(decision.PendingSurveyId),
                        () => _reportReplies.OfferAsync(decision.PendingReportReplyId));
                }));
            }
            catch (InvalidOperationException)
            {
                // The handle went away between the check and the call; nothing is left to update.
            }
        }

        /// <summary>
        /// The monitor's first check may have ended before this control subscribed, so the current
        /// decision is applied now and a new check is asked for; its answer arrives through Changed.
        /// </summary>
        private async Task RefreshLicenseStateAsync()
        {
            ApplyLicenseDecision(LicenseMonitor.Current);
            try
            {
                await LicenseMonitor.CheckAsync();
            }
            catch (Exception exception)
            {
                AppLog.Warn("Import", "the licence could not be checked", exception);
            }
        }

        private void ApplyLicenseDecision(LicenseDecision decision)
        {
            _lastLicense = decision;
            _licenseAllowsOcr = LicenseAccessPolicy.AllowsOcr(decision);
            UpdateRecognizeAvailability();
            AnnounceNotices();
        }

        /// <summary>
        /// Shows the licence and tariff notices not shown yet, once each; a critical one with the
        /// error icon.
        /// </summary>
        private void AnnounceNotices()
        {
            var notices = _noticeAnnouncer.TakeUnannounced(PluginNoticeBuilder.Build(_lastLicense, _lastBudget, DateTimeOffset.Now));
            if (notices.Length == 0) return;
            var icon = notices.Any(notice => notice.Severity == NoticeSeverity.Critical) ? MessageBoxIcon.Error : MessageBoxIcon.Warning;
            MessageBox.Show(this, NoticeAnnouncer.Compose(notices), "Invoice AI", MessageBoxButtons.OK, icon);
        }

        /// <summary>
        /// Recognises the waiting queued files in the background, one at a time, under the same
        /// gates as a recognition started by hand. A file the operator asked for while it was
        /// being read is opened once the reading ends.
        /// </summary>
        private async Task PrefetchQueuedInvoicesAsync(CancellationToken token)
        {
            var settings = ConnectedBackend.SettingsFor(CurrentCompany.Id);
            if (settings == null || !LicenseAccessPolicy.AllowsOcr(LicenseMonitor.Current))
                return;

            var queue = _importQueue;
            var service = new OcrRecognitionService(new BackendClient(settings.BackendBaseUrl, settings.OrganizationApiKey), settings.OrganizationId);
            while (!token.IsCancellationRequested && queue.TryBeginPrefetch(out var item))
            {
                ParsedInvoice invoice = null;
                string error = null;
                TryRecordRecognitionStarted(item.HistoryEntryId);
                try
                {
                    var bytes = File.ReadAllBytes(item.Path);
                    var job = await service.RecognizeAsync(bytes, item.FileName, GuessMimeType(item.Path), token);
                    invoice = _resultMapper.Map(job.Result);
                    TryRecordRecognition(item.HistoryEntryId, invoice);
                }
                catch (Exception exception)
                {
                    error = Strings.Format("Recognize_Failed", UserFacingError.Describe(exception, Strings.Get("Recognize_FailedFallback")));
                    TryRecordRecognitionFailure(item.HistoryEntryId, error);
                }
                // A failed or cancelled read is completed too, so the item never stays marked as
                // being read.
                queue.CompletePrefetch(item.Path, invoice, error);
            }

            if (IsDisposed || queue != _importQueue) return;
            UpdateQueueCaption();
            if (_advanceWhenPrefetchCompletes && _invoice == null && _selectedDocument == null)
            {
                _advanceWhenPrefetchCompletes = false;
                if (LoadNextQueuedFile(out var requiresRecognition))
                    _status.Text = Strings.Get(requiresRecognition ? "Queue_OpenedNeedsRecognition" : "Queue_OpenedAlreadyRecognized");
            }
        }

        // ---- Problem reports and surveys ------------------------------------------------

        private void InitializeProblemReports()
        {
            _problemReports = new ProblemReportLauncher(() => CurrentCompany.Id, () => _savedDocumentId?.ToString() ?? "");
            _reportReplies = new ReportReplyCoordinator(
                BackendReportReplyTarget.For(() => CurrentCompany.Id), new ReportReplyPresenter(this), CanPresentSurvey);
            _errorOffer.ReportRequested += summary => OpenProblemReport(ProblemReportOrigin.Error, summary);
        }

        private void OpenProblemReport(ProblemReportOrigin origin, string errorSummary)
        {
            try
            {
                // A report sent about the offered error closes the offer.
                if (_problemReports.Show(this, origin, errorSummary) && origin == ProblemReportOrigin.Error)
                    _errorOffer.Dismiss();
            }
            catch (Exception exception)
            {
                AppLog.Error("Import", "Report.Open", exception);
                _status.Text = Strings.Format("Report_OpenFailed", UserFacingError.Describe(exception, Strings.Get("Report_OpenFailedFallback")));
            }
        }

        /// <summary>Logs an error nobody expected and offers to report it.</summary>
        private void ReportUnexpected(string where, Exception exception)
        {
            AppLog.Error("Import", where, exception);
            _errorOffer.Offer(ProblemReportSummary.Of(where, exception));
        }

        private void OfferSurvey(string surveyId)
        {
            _ = _surveys.OfferAsync(surveyId);
        }

        /// <summary>
        /// A survey or a reply is shown only while the tab is visible and idle, and never over an
        /// invoice that is still being worked on.
        /// </summary>
        private bool CanPresentSurvey()
        {
            return !IsDisposed && IsHandleCreated && Visible && !_isBusy && (_invoice == null || _invoiceSaved);
        }
    }
}
