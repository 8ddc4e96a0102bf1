/*
 * Builds the invoice line grid and keeps the catalog and reference lists of the import control
 * tied to the current company. ApplyCompanyScope rebuilds every per-company store and background
 * worker. LoadCatalog, or LoadCachedCatalog at start-up, then loads products into the matcher,
 * refills the supplier, store, unit and conception editors, and rematches every line. The flags
 * _catalogRefreshing, _selectingRecognizedSupplier and _applyingLearnedDefaults stop editor change
 * events and repeated clicks from re-entering these steps. InitializeDeferredState runs once: it
 * loads the cached catalog, resumes or starts a queued invoice, and finally refreshes the catalog
 * if it is stale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using Resto.Data;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.Utils.Extensions;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using InvoiceAI.Application;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Application.Feedback;
using InvoiceAI.Application.Importing;
using InvoiceAI.Application.Matching;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Licensing;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.History;
using InvoiceAI.Infrastructure.Learning;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Localization;
using InvoiceAI.Infrastructure.OrgMemory;
using InvoiceAI.Infrastructure.Feedback;

namespace InvoiceAI.Presentation.Import
{
    public sealed partial class InvoiceImportControl : UserControl, IDiscountPromptView
    {
        /// <summary>
        /// Columns are added by hand in display order, with auto-populate off. The shared index
        /// only advances for visible columns, so hidden columns leave no gaps in the visible order.
        /// Cell multi-select together with clipboard copy lets the operator copy a rectangular
        /// range of cells.
        /// </summary>
        private void ConfigureItemGrid()
        {
            _itemsView.OptionsBehavior.AutoPopulateColumns = false;
            _itemsView.OptionsBehavior.Editable = true;
            _itemsView.OptionsBehavior.EditorShowMode = EditorShowMode.MouseDownFocused;
            _itemsView.OptionsView.ShowGroupPanel = false;
            _itemsView.OptionsSelection.EnableAppearanceFocusedCell = false;
            _itemsView.OptionsSelection.MultiSelect = true;
            _itemsView.OptionsSelection.MultiSelectMode = GridMultiSelectMode.CellSelect;
            _itemsView.OptionsClipboard.AllowCopy = DefaultBoolean.True;
            _itemsView.OptionsView.ColumnAutoWidth = true;
            _itemsView.OptionsView.ColumnHeaderAutoHeight = DefaultBoolean.True;
            var index = 0;
            // The format argument only takes effect when numeric is true. Here "n2" is passed with
            // numeric false, so this check-box column gets no numeric format.
            ShowColumn("SelectedForBatch", "✓", 34, true, false, ref index, "n2", true, "Tip_ColSelected");
            ShowColumn("SourceLineNumber", "№", 36, false, true, ref index, "n0");
            ShowColumn("CrossedOut", Strings.Get("Col_CrossedOut"), 62, true, false, ref index, "n2", true, "Tip_ColCrossedOut");
            ShowColumn("Name", Strings.Get("Col_Name"), 230, true, false, ref index);
            ShowColumn("SupplierCode", Strings.Get("Col_SupplierCode"), 110, true, false, ref index, "n2", false);
            ShowColumn("MatchedProductName", Strings.Get("Col_SyrveNomenclature"), 230, true, false, ref index, "n2", true, "Tip_ColSyrve");
            ShowColumn("MatchedProductGroupName", Strings.Get("Col_ProductGroup"), 120, false, false, ref index, "n2", false);
            ShowColumn("MatchCaption", Strings.Get("Col_Match"), 100, false, false, ref index, "n2", true, "Tip_ColMatch");
            ShowColumn("Confirmed", Strings.Get("Col_Confirmed"), 56, true, false, ref index, "n2", true, "Tip_ColConfirmed");
            ShowColumn("StoreName", Strings.Get("Col_Store"), 140, true, false, ref index, "n2", false);
            ShowColumn("PrintedQuantity", Strings.Get("Col_Printed"), 100, false, false, ref index, "n2", true, "Tip_ColPrinted");
            ShowColumn("Quantity", Strings.Get("Col_Quantity"), 70, true, true, ref index, "n3");
            ShowColumn("Unit", Strings.Get("Col_Unit"), 56, true, false, ref index);
            ShowColumn("PackageContainerLabel", Strings.Get("Col_Package"), 120, true, false, ref index, "n2", true, "Tip_ColPackage");
            ShowColumn("SourceUnitPriceWithoutVat", Strings.Get("Col_PrintedPrice"), 84, false, true, ref index, "n2", true, "Tip_ColPrintedPrice");
            ShowColumn("PackageCaption", Strings.Get("Col_PackageSource"), 80, false, false, ref index, "n2", false);
            ShowColumn("UnitPriceWithoutVat", Strings.Get("Col_PriceWithoutVat"), 90, true, true, ref index);
            ShowColumn("UnitPriceWithVat", Strings.Get("Col_PriceWithVat"), 90, true, true, ref index, "n2", false);
            ShowColumn("TotalWithoutVat", Strings.Get("Col_TotalWithoutVat"), 100, true, true, ref index, "n2", false);
            ShowColumn("VatRate", Strings.Get("Col_VatRate"), 64, true, true, ref index, "n2", false);
            ShowColumn("VatAmount", Strings.Get("Col_VatAmount"), 80, true, true, ref index, "n2", false);
            ShowColumn("TotalWithVat", Strings.Get("Col_TotalWithVat"), 100, true, true, ref index);
            ShowColumn("LineDiscountWithVat", Strings.Get("Col_LineDiscount"), 80, false, true, ref index, "n2", false);
            // FixedWidth keeps this column at its 100 px while ColumnAutoWidth stretches or
            // shrinks the other columns.
            _itemsView.Columns["PrintedQuantity"].OptionsColumn.FixedWidth = true;
            // The store and unit editors have their item lists refilled by
            // PopulateReferenceEditors on every catalog load.
            _itemsView.Columns["StoreName"].ColumnEdit = _storeEditor;
            _itemsView.Columns["MatchedProductName"].ColumnEdit = _productEditor;
            _itemsView.Columns["PackageContainerLabel"].ColumnEdit = _packageEditor;
            _itemsView.Columns["Unit"].ColumnEdit = _unitEditor;
            _itemsView.RowStyle += OnItemRowStyle;
        }
        /// <summary>
        /// Adds one column and gives it the next visible position. MinWidth is capped at 60: a
        /// width of 230 gives a minimum of 60, and a width of 34 gives 34. The tooltip text is
        /// looked up only when a key is given.
        /// </summary>
        private void ShowColumn(string fieldName, string caption, int width, bool editable, bool numeric, ref int index, string format = "n2", bool visible = true, string tooltipKey = null)
        {
            var column = _itemsView.Columns.AddField(fieldName);
            column.Caption = caption;
            column.Width = width;
            column.MinWidth = Math.Min(width, 60);
            column.Visible = visible;
            // Hidden columns get -1 and do not consume the index. After ✓, №, CrossedOut and Name
            // take 0 to 3, the hidden SupplierCode gets -1, so MatchedProductName gets 4.
            column.VisibleIndex = visible ? index++ : -1;
            column.OptionsColumn.AllowEdit = editable;
            if (tooltipKey != null) column.ToolTip = Strings.Get(tooltipKey);
            if (numeric)
            {
                column.DisplayFormat.FormatType = FormatType.Numeric;
                column.DisplayFormat.FormatString = format;
            }
        }

        /// <summary>
        /// Rebuilds every per-company store from companyId, with the legacy storage id from
        /// settings passed along to each path resolver. _learning must exist before the matcher,
        /// the org-memory sync and the history prefill, because all three take it. _feedbackOutbox
        /// must exist before the uploader and the recorder. The wake callbacks read the fields only
        /// when they are invoked.
        /// </summary>
        private InvoiceSettings ApplyCompanyScope(string companyId)
        {
            var settings = InvoiceSettings.Load(companyId);
            var legacyCompanyId = settings.LegacyStorageCompanyId;
            _history = new InvoiceHistoryStore(InvoiceHistoryStore.ResolveRoot(companyId, legacyCompanyId));
            _learning = new InvoiceLearningStore(InvoiceLearningStore.ResolvePath(companyId, legacyCompanyId));
            _lineMatcher = new AliasAssistedMatcher(new InvoiceLineMatcher(_matcher, _learning), _matcher,
                InvoiceAI.Infrastructure.AliasDictionary.AliasDictionaryHub.Shared, CurrentSupplierName);
            // The previous worker is disposed before its field is replaced, so no worker from the
            // earlier company keeps running against its stores.
            _orgMemorySync?.Dispose();
            _orgMemorySync = new OrgMemorySync(_learning,
                BackendOrgMemoryTarget.For(() => companyId),
                InvoiceAI.Infrastructure.Feedback.BackoffPolicy.Standard(),
                serverStateKnown: () => _historyPrefill?.Wake());
            _historyPrefill?.Dispose();
            _historyPrefill = new InvoiceAI.Application.History.HistoryPrefill(
                _learning,
                () => new InvoiceAI.Infrastructure.Syrve.SyrveInvoiceHistory(),
                () => InvoiceAI.Infrastructure.Licensing.LicenseMonitor.Current.State == InvoiceAI.Infrastructure.Licensing.LicenseState.Active,
                adopted: () => _orgMemorySync?.Wake());
            _feedbackUploader?.Dispose();
            _feedbackOutbox = new FeedbackOutbox(FeedbackOutbox.ResolveDirectory(companyId, legacyCompanyId));
            _feedbackUploader = new FeedbackUploader(_feedbackOutbox, TelemetryGate.Shared,
                BackendFeedbackTarget.For(() => companyId),
                InvoiceAI.Infrastructure.Feedback.BackoffPolicy.Standard());
            _feedbackRecorder = new MatchFeedbackRecorder(TelemetryGate.Shared, _feedbackOutbox, _feedbackUploader);
            // The reconciliation object is reopened in place rather than replaced, unlike the
            // stores around it.
            _reconciliation.Open(companyId, legacyCompanyId);
            _importQueue = new InvoiceImportQueue(InvoiceImportQueue.ResolvePath(companyId, legacyCompanyId));
            _catalogSnapshot = new SyrveCatalogSnapshotStore(SyrveCatalogSnapshotStore.ResolvePath(companyId, legacyCompanyId));
            // Recorded last: if a store cannot be built, the company is tried again on the next
            // tab selection.
            _lastCompanyId = companyId;
            return settings;
        }
        /// <summary>
        /// Loads the settings afresh and changes only this flag, so other values are kept as they
        /// were loaded. A save failure is logged and shown in the status bar and is not retried.
        /// </summary>
        private void SaveAutoPostPreference(bool enabled)
        {
            var settings = InvoiceSettings.Load(CurrentCompany.Id);
            settings.AutoPostEnabled = enabled;
            try
            {
                settings.Save();
            }
            catch (Exception exception)
            {
                AppLog.Warn("Import", "could not save the auto-post preference", exception);
                _status.Text = Strings.Format("Settings_SaveFailedPrefix", UserFacingError.Describe(exception, Strings.Get("Settings_SaveFailedFallback")));
            }
        }
        /// <summary>
        /// When the settings file is unusable, the types already loaded into the matcher are used,
        /// so a broken file does not change which catalog is loaded.
        /// </summary>
        private CatalogProductTypes SelectedProductTypes()
        {
            var settings = InvoiceSettings.Load(CurrentCompany.Id);
            return settings.HasUnusableFile() ? _loadedProductTypes : settings.CatalogProductTypes;
        }
        /// <summary>
        /// Returns false both when the company is unchanged and when the operator refuses to
        /// discard the open invoice. In the second case _lastCompanyId keeps the old company, so
        /// the next tab selection asks again. The scope is applied before LoadCatalog because
        /// loading uses the new company's snapshot store and settings.
        /// </summary>
        private bool ApplyCompanyScopeIfChanged()
        {
            var companyId = CurrentCompany.Id;
            if (companyId == _lastCompanyId) return false;
            if (!ConfirmDiscardCurrentInvoice()) return false;
            ApplyCompanyScope(companyId);
            LoadCatalog();
            RefreshOcrBudgetIndicatorAsync();
            UpdateQueueCaption();
            return true;
        }

        /// <summary>
        /// For the same company only the catalog is reloaded. For a different company the scope is
        /// switched, and that path loads the catalog itself. The result reports whether a load or
        /// switch happened.
        /// </summary>
        public bool RefreshForTabSelected() =>
            CurrentCompany.Id == _lastCompanyId ? LoadCatalog() : ApplyCompanyScopeIfChanged();
        public bool LoadCatalog() => LoadCatalog(false);
        /// <summary>
        /// automatic marks a background staleness refresh. Its errors are only logged, while a
        /// manual reload reports them to the operator as well.
        /// </summary>
        private bool LoadCatalog(bool automatic)
        {
            // Re-entry guard, so a click during a running load is ignored and returns false.
            if (_catalogRefreshing) return false;
            try
            {
                _catalogRefreshing = true;
                _reloadCatalogButton.Enabled = false;
                var productTypes = SelectedProductTypes();
                var products = _productCatalog.Load(productTypes);
                _references = _referenceCatalog.Load();
                _measureUnits = _productCreator.LoadOptions(productTypes).Units;
                // The matcher and the editors are filled before RematchLines. That way matching
                // sees the new products and the supplier selection restored by
                // PopulateReferenceEditors.
                LoadProductsIntoMatcher(products, productTypes);
                PopulateReferenceEditors();
                RematchLines();
                // The timestamp is set only after a successful load. RefreshCatalogIfStale
                // compares against it.
                _catalogUpdatedAtUtc = DateTime.UtcNow;
                try
                {
                    _catalogSnapshot.Save(products, _references, _catalogUpdatedAtUtc.Value, productTypes);
                }
                catch (Exception exception)
                {
                    // A failed cache write still counts as a successful load, because the
                    // in-memory catalog is current. Its message replaces the usual summary.
                    _status.Text = Strings.Format("Catalog_CacheSaveFailed", exception.Message);
                    return true;
                }
                _status.Text = (automatic ? Strings.Get("Catalog_AutoPrefix") : "") +
                    Strings.Format("Catalog_UpdatedSummary", products.Count, _references.Suppliers.Count, _references.Stores.Count);
                return true;
            }
            catch (Exception exception)
            {
                if (automatic) AppLog.Error("Import", "Catalog.Load", exception); else ReportUnexpected("Catalog.Load", exception);
                _status.Text = Strings.Format("Catalog_LoadFailed", UserFacingError.Describe(exception, Strings.Get("Catalog_LoadFailedFallback")));
                return false;
            }
            finally
            {
                // Cleared in finally so the guard and the button recover even when loading throws.
                _catalogRefreshing = false;
                _reloadCatalogButton.Enabled = true;
            }
        }

        /// <summary>
        /// Guarded so it runs once per control, and skipped after disposal. The cached catalog is
        /// loaded first so a resumed invoice is matched against it. A queue item that fails to load
        /// is completed so the queue does not stay stuck on it. The staleness refresh comes last,
        /// so it can see an unsaved invoice just loaded and hold off.
        /// </summary>
        private void InitializeDeferredState()
        {
            if (_deferredStateInitialized || IsDisposed) return;
            _deferredStateInitialized = true;
            LoadCachedCatalog();
            PruneQueue();
            RefreshOcrBudgetIndicatorAsync();
            CheckAndApplyPluginUpdateAsync();
            _feedbackUploader?.Wake();
            _orgMemorySync?.Wake();
            _historyPrefill?.Wake();
            OfferSurvey(null);
            if (_importQueue.TryResumeActiveItem(out var resumeItem))
            {
                if (LoadQueuedItem(resumeItem))
                    _status.Text = resumeItem.Status == InvoiceQueueItemStatus.Recognized
                        ? Strings.Get("Queue_ResumedRecognized")
                        : Strings.Get("Queue_ResumedUnfinished");
                else _importQueue.CompleteActive();
            }
            else if (_importQueue.TryStartNextItem(out var startedItem) && !LoadQueuedItem(startedItem))
                _importQueue.CompleteActive();
            UpdateQueueCaption();
            RefreshCatalogIfStale();
        }
        /// <summary>
        /// Uses the snapshot saved for the currently selected product types. With no snapshot
        /// nothing changes, including the units list, which is only filled by LoadCatalog.
        /// </summary>
        private void LoadCachedCatalog()
        {
            var productTypes = SelectedProductTypes();
            var snapshot = _catalogSnapshot.Load(productTypes);
            if (snapshot == null) return;
            _catalogUpdatedAtUtc = snapshot.SavedAtUtc;
            _references = snapshot.References;
            LoadProductsIntoMatcher(snapshot.Products, productTypes);
            PopulateReferenceEditors();
            RematchLines();
        }
        /// <summary>
        /// Records the product types together with the products so the staleness check can tell
        /// when the settings ask for different types.
        /// </summary>
        private void LoadProductsIntoMatcher(IReadOnlyList<CatalogProduct> products, CatalogProductTypes types)
        {
            _matcher.LoadProducts(products);
            _loadedProductTypes = types;
        }
        /// <summary>
        /// A reload rematches every line, so it is held off while refreshing, while busy, or while
        /// an invoice is open and unsaved. The &amp;&amp; binds tighter than ||, so the last test
        /// is (invoice open and not saved).
        /// </summary>
        private void RefreshCatalogIfStale()
        {
            if (_catalogRefreshing || _isBusy || _invoice != null && !_invoiceSaved) return;
            if (!CatalogFreshness.IsStale(_catalogUpdatedAtUtc, _loadedProductTypes, SelectedProductTypes(), DateTime.UtcNow, CatalogFreshFor)) return;
            LoadCatalog(true);
        }
        /// <summary>
        /// Selected ids are captured before the lists are cleared, because clearing drops the
        /// selection. The first supplier entry is SearchOtherSupplier, so supplier positions are
        /// shifted by one. The grid's store editor holds names, while the header combo holds store
        /// objects.
        /// </summary>
        private void PopulateReferenceEditors()
        {
            var previousSupplierId = GetSelectedReference<SyrveSupplier>(_syrveSupplier)?.Id;
            var previousStoreId = GetSelectedReference<SyrveStore>(_headerStore)?.Id;
            var previousConceptionId = GetSelectedReference<SyrveConception>(_conception)?.Id;
            _syrveSupplier.Properties.Items.Clear();
            _syrveSupplier.Properties.Items.Add(SearchOtherSupplier);
            foreach (var supplier in _references.Suppliers) _syrveSupplier.Properties.Items.Add(supplier);
            _headerStore.Properties.Items.Clear();
            _storeEditor.Items.Clear();
            foreach (var store in _references.Stores)
            {
                _headerStore.Properties.Items.Add(store);
                _storeEditor.Items.Add(store.Name);
            }
            _unitEditor.Items.Clear();
            foreach (var unit in _measureUnits)
                _unitEditor.Items.Add(unit.NameLocal);
            _conception.Properties.Items.Clear();
            foreach (var conception in _references.Conceptions)
                _conception.Properties.Items.Add(conception);
            SelectRecognizedSupplier();
            // The supplier and store are restored only when recognition left nothing selected.
            // Lookup goes by id in the fresh references, because IndexOf would not find an old
            // instance.
            if (previousSupplierId.HasValue && GetSelectedReference<SyrveSupplier>(_syrveSupplier) == null)
            {
                var restored = _references.Suppliers.FirstOrDefault(item => item.Id == previousSupplierId.Value);
                if (restored != null) _syrveSupplier.SelectedIndex = _syrveSupplier.Properties.Items.IndexOf(restored);
            }
            if (previousStoreId.HasValue && GetSelectedReference<SyrveStore>(_headerStore) == null)
            {
                var restored = _references.Stores.FirstOrDefault(item => item.Id == previousStoreId.Value);
                if (restored != null) _headerStore.SelectedIndex = _headerStore.Properties.Items.IndexOf(restored);
            }
            // Conception has no recognition step, so a previous selection is always restored if
            // that id is still present.
            if (previousConceptionId.HasValue)
            {
                var restored = _references.Conceptions.FirstOrDefault(item => item.Id == previousConceptionId.Value);
                if (restored != null) _conception.SelectedIndex = _conception.Properties.Items.IndexOf(restored);
            }
            ApplyStoreMode();
        }
        /// <summary>
        /// Matches each line against the selected supplier, which may be null, then resolves
        /// packages before refreshing the grid and step states.
        /// </summary>
        private void RematchLines()
        {
            var supplierId = SelectedSupplierId();
            foreach (var line in _lines) _lineMatcher.Match(line, supplierId);
            ResolvePackagesForLines(_lines, false, out _, out _);
            _itemsView.RefreshData();
            UpdateStepStates();
        }
        private Guid? SelectedSupplierId() => GetSelectedReference<SyrveSupplier>(_syrveSupplier)?.Id;
        private void UpdateSupplierActions()
        {
            _createSupplierButton.Visible = _invoice != null && GetSelectedReference<SyrveSupplier>(_syrveSupplier) == null;
            UpdateStepStates();
        }
        /// <summary>
        /// Picks the supplier in this order: the id already stored on the invoice, then an exact
        /// case-insensitive name match, then the id remembered for that name. For example, invoice
        /// text "fresh foods" with no stored id selects a reference named "Fresh Foods" and clears
        /// the caption. Memory is only consulted when the name match fails.
        /// </summary>
        private void SelectRecognizedSupplier()
        {
            if (_invoice == null) return;
            var supplier = _references.Suppliers.FirstOrDefault(item => string.Equals(item.Name, _invoice.Supplier, StringComparison.OrdinalIgnoreCase));
            var learnedSupplierID = supplier is null ? _learning.FindSupplier(_invoice.Supplier) : null;
            var selectedSupplier = _invoice.SyrveSupplierId == null
                ? supplier ?? (learnedSupplierID is Guid
                    ? _references.Suppliers.FirstOrDefault(item => item.Id == learnedSupplierID.Value)
                    : null)
                : _references.Suppliers.FirstOrDefault(item => item.Id == _invoice.SyrveSupplierId.Value);
            // While the flag is set, OnSyrveSupplierChanged does not store the id on the invoice
            // and skips rematching and learned defaults.
            _selectingRecognizedSupplier = true;
            try { _syrveSupplier.SelectedIndex = selectedSupplier == null ? -1 : _syrveSupplier.Properties.Items.IndexOf(selectedSupplier); }
            finally { _selectingRecognizedSupplier = false; }
            if (selectedSupplier == null)
            {
                _supplierMatchCaption.Text = Strings.Get("Supplier_NotFoundIndicator");
                _supplierMatchCaption.Appearance.ForeColor = Color.FromArgb(190, 60, 40);
            }
            // «Из памяти» - только когда поставщик подставлен именно по памяти о
            // контрагенте; как остальные плашки памяти - серым.
            else if (supplier == null && learnedSupplierID.HasValue)
            {
                _supplierMatchCaption.Text = Strings.Get("Common_FromMemory");
                _supplierMatchCaption.Appearance.ForeColor = Color.FromArgb(120, 120, 120);
            }
            else _supplierMatchCaption.Text = "";
            SelectStoredHeaderStore();
        }
        /// <summary>
        /// Selecting the entry whose id is Guid.Empty opens the picker instead. The picker then
        /// sets a real selection, which raises this handler again.
        /// </summary>
        private void OnSyrveSupplierChanged()
        {
            var selectedReference = GetSelectedReference<SyrveSupplier>(_syrveSupplier);
            if (selectedReference != null && selectedReference.Id == Guid.Empty)
            {
                OpenSupplierPicker();
                return;
            }
            // A supplier the operator selects is kept on the invoice, so a reload of the
            // references and a cancelled search come back to it.
            if (!_selectingRecognizedSupplier && selectedReference != null && _invoice != null) _invoice.SyrveSupplierId = selectedReference.Id;
            _supplierMatchCaption.Text = "";
            MarkInvoiceChanged();
            if (_selectingRecognizedSupplier) return;
            RematchLines();
            ApplyLearnedDefaults();
        }
        /// <summary>
        /// The picker is seeded with the recognized supplier text. On cancel (null), it falls back
        /// to the supplier stored on the invoice, and clears the selection if there is none.
        /// </summary>
        private void OpenSupplierPicker()
        {
            var selected = SupplierPicker.Show(this, _references.Suppliers, _supplier.Text)
                ?? (_invoice?.SyrveSupplierId is Guid id ? _references.Suppliers.FirstOrDefault(item => item.Id == id) : null);
            _syrveSupplier.SelectedIndex = selected == null ? -1 : _syrveSupplier.Properties.Items.IndexOf(selected);
        }

        /// <summary>
        /// Guarded against re-entry. A store is filled in only for matched lines that have none,
        /// and only if the learned store still exists in the references. The price-change check
        /// runs for every line. The grid is refreshed after the flag is cleared.
        /// </summary>
        private void ApplyLearnedDefaults()
        {
            if (_applyingLearnedDefaults || _invoice == null) return;
            // Память по строкам привязана к выбранному на вкладке контрагенту, а не к
            // распознанному названию - та может быть в другой раскладке или плёнке OCR.
            var supplier = GetSelectedReference<SyrveSupplier>(_syrveSupplier);
            if (supplier == null) return;
            _applyingLearnedDefaults = true;
            try
            {
                foreach (var line in _lines)
                {
                    if (line.MatchedProductId != null && line.StoreId == null &&
                        _learning.FindStore(supplier.Id, line.MatchedProductId.Value) is Guid storeID &&
                        _references.Stores.FirstOrDefault(item => item.Id == storeID) is SyrveStore store)
                    {
                        line.StoreId = store.Id;
                        line.StoreName = store.Name;
                    }
                    CheckPriceChange(line, supplier.Id);
                }
                ResolvePackagesForLines(_lines, false, out _, out _);
                RebuildPriceWarningNotices();
                TryDeriveHeaderStoreFromLines();
            }
            finally { _applyingLearnedDefaults = false; }
            _itemsView.RefreshData();
            UpdateSummary();
        }
        private void SelectStoredHeaderStore()
        {
            // Clears the selection when the invoice has no stored header store or that id is not
            // among the loaded stores.
            var store = _invoice?.HeaderStoreId is Guid id ? _references.Stores.FirstOrDefault(item => item.Id == id) : null;
            _headerStore.SelectedIndex = store == null ? -1 : _headerStore.Properties.Items.IndexOf(store);
        }
        /// <summary>
        /// Returns null for index -1, for an index beyond the list, and for an item that is not a
        /// T.
        /// </summary>
        private static T GetSelectedReference<T>(ComboBoxEdit editor) where T : class
        {
            var index = editor.SelectedIndex;
            return index >= 0 && index < editor.Properties.Items.Count
                ? editor.Properties.Items[index] as T
                : null;
        }
        /// <summary>
        /// In single-store mode the per-line store column and the apply button are hidden and
        /// locked. The null check covers a call before the grid columns exist. The header store is
        /// then derived again from the lines.
        /// </summary>
        private void ApplyStoreMode()
        {
            var singleStore = _singleStore.Checked;
            var column = _itemsView.Columns["StoreName"];
            if (column != null)
            {
                column.OptionsColumn.AllowEdit = !singleStore;
                column.Visible = !singleStore;
            }
            _applyStoreButton.Enabled = !singleStore;
            _applyStoreButton.Visible = !singleStore;
            _itemsView.RefreshData();
            TryDeriveHeaderStoreFromLines();
            UpdateStepStates();
        }
    }
}
