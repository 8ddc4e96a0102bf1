/*
 * Sets up the invoice line grid, ties storage and settings to the open company, and loads the
 * reference catalogs that recognized invoice data is matched against. A company switch or tab
 * selection rebuilds the per-company stores, then LoadCatalog fills the matcher and reference
 * lists, refills the pickers and rematches the lines. Inside that refill, the previous selections
 * are restored, the recognized supplier is picked and the store mode is applied. At startup,
 * InitializeDeferredState shows the cached snapshot first, resumes or starts a queue item, and
 * reloads the catalog only if the cache is stale. The flags _catalogRefreshing and
 * _applyingLearnedDefaults stop these paths from re-entering while they run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using InvoiceAI.Application;
using InvoiceAI.Application.Importing;
using InvoiceAI.Domain;
using InvoiceAI.Localization;
using InvoiceAI.Infrastructure.Diagnostics;
using InvoiceAI.Infrastructure.History;
using InvoiceAI.Infrastructure.Learning;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Syrve;
using Resto.Data;

namespace InvoiceAI.Presentation.Import
{
    public sealed partial class InvoiceImportControl : UserControl, IDiscountPromptView
    {
        /// <summary>
        /// Builds a combo box with the given width that the grid header rows use for reference
        /// pickers.
        /// </summary>
        private static ComboBoxEdit CreateSelectionEdit(int width)
        {
            var edit = new ComboBoxEdit
            {
                Width = width,
                Margin = new Padding(0, 2, 10, 0),
            };
            // The standard text style lets the user type into the box as well as pick from its
            // list.
            edit.Properties.TextEditStyle = TextEditStyles.Standard;
            return edit;
        }

        private static LabelControl FieldLabel(string text)
        {
            // The top margin of 7, against 2 for the combo boxes, pushes the label text down to
            // line up with the editor text in the same flowing row.
            return new LabelControl { Text = text, Margin = new Padding(0, 7, 5, 0) };
        }

        private static SimpleButton AutoButton(string text)
        {
            return new SimpleButton { Text = text, AutoSize = true, Margin = new Padding(3, 3, 3, 3) };
        }

        /// <summary>
        /// Returns the lines a bulk action works on: the rows selected in the grid, or every line
        /// when nothing is selected.
        /// </summary>
        private IEnumerable<ParsedLine> LinesForBulkAction()
        {
            IReadOnlyList<ParsedLine> selected = GetSelectedLines();
            return selected.Count > 0 ? selected : _lines;
        }

        private void ConfigureItemGrid()
        {
            // Automatic population is off, so the grid has only the columns that ShowColumn adds
            // below; the later lookups by field name depend on those columns existing.
            _itemsView.OptionsBehavior.AutoPopulateColumns = false;
            _itemsView.OptionsBehavior.Editable = true;
            _itemsView.OptionsBehavior.EditorShowMode = EditorShowMode.MouseDownFocused;
            _itemsView.OptionsView.ShowGroupPanel = false;
            _itemsView.OptionsSelection.EnableAppearanceFocusedCell = false;
            // Cell-based multi-select is what feeds GetSelectedLines, so bulk actions can target a
            // few rows.
            _itemsView.OptionsSelection.MultiSelect = true;
            _itemsView.OptionsSelection.MultiSelectMode = GridMultiSelectMode.CellSelect;
            _itemsView.OptionsClipboard.AllowCopy = DefaultBoolean.True;
            _itemsView.OptionsView.ColumnAutoWidth = true;
            _itemsView.OptionsView.ColumnHeaderAutoHeight = DefaultBoolean.True;

            // The index is shared by reference across every ShowColumn call so visible columns get
            // consecutive positions in the order they are declared.
            int index = 0;
            ShowColumn("SelectedForBatch", "✓", StatusRowHeight, editable: true, numeric: false, ref index, "n2", visible: true, tooltipKey: "Tip_ColSelected");
            ShowColumn("SourceLineNumber", "№", 36, editable: false, numeric: true, ref index, "n0");
            ShowColumn("CrossedOut", Strings.Get("Col_CrossedOut"), 62, editable: true, numeric: false, ref index, "n2", visible: true, tooltipKey: "Tip_ColCrossedOut");
            ShowColumn("Name", Strings.Get("Col_Name"), 230, editable: true, numeric: false, ref index);
            ShowColumn("SupplierCode", Strings.Get("Col_SupplierCode"), 110, editable: true, numeric: false, ref index, "n2", visible: false);
            ShowColumn("MatchedProductName", Strings.Get("Col_SyrveNomenclature"), 230, editable: true, numeric: false, ref index, "n2", visible: true, tooltipKey: "Tip_ColSyrve");
            ShowColumn("MatchedProductGroupName", Strings.Get("Col_ProductGroup"), 120, editable: false, numeric: false, ref index, "n2", visible: false);
            ShowColumn("MatchCaption", Strings.Get("Col_Match"), 100, editable: false, numeric: false, ref index, "n2", visible: true, tooltipKey: "Tip_ColMatch");
            ShowColumn("Confirmed", Strings.Get("Col_Confirmed"), 56, editable: true, numeric: false, ref index, "n2", visible: true, tooltipKey: "Tip_ColConfirmed");
            ShowColumn("StoreName", Strings.Get("Col_Store"), 140, editable: true, numeric: false, ref index, "n2", visible: false);
            ShowColumn("Quantity", Strings.Get("Col_Quantity"), 70, editable: true, numeric: true, ref index, "n3");
            ShowColumn("Unit", Strings.Get("Col_Unit"), 56, editable: true, numeric: false, ref index);
            ShowColumn("PackageContainerLabel", Strings.Get("Col_Package"), 120, editable: true, numeric: false, ref index, "n2", visible: true, tooltipKey: "Tip_ColPackage");
            ShowColumn("PackageCaption", Strings.Get("Col_PackageSource"), 80, editable: false, numeric: false, ref index, "n2", visible: false);
            ShowColumn("UnitPriceWithoutVat", Strings.Get("Col_PriceWithoutVat"), 90, editable: true, numeric: true, ref index);
            ShowColumn("UnitPriceWithVat", Strings.Get("Col_PriceWithVat"), 90, editable: true, numeric: true, ref index, "n2", visible: false);
            ShowColumn("TotalWithoutVat", Strings.Get("Col_TotalWithoutVat"), 100, editable: true, numeric: true, ref index, "n2", visible: false);
            ShowColumn("VatRate", Strings.Get("Col_VatRate"), WarningsHeight, editable: true, numeric: true, ref index, "n2", visible: false);
            ShowColumn("VatAmount", Strings.Get("Col_VatAmount"), 80, editable: true, numeric: true, ref index, "n2", visible: false);
            ShowColumn("TotalWithVat", Strings.Get("Col_TotalWithVat"), 100, editable: true, numeric: true, ref index);
            ShowColumn("LineDiscountWithVat", Strings.Get("Col_LineDiscount"), 80, editable: false, numeric: true, ref index, "n2", visible: false);
            // Dropdown editors are attached after all columns exist; StoreName and Unit get
            // editors whose items are plain names, filled in PopulateReferenceEditors.
            _itemsView.Columns["StoreName"].ColumnEdit = _storeEditor;
            _itemsView.Columns["MatchedProductName"].ColumnEdit = _productEditor;
            _itemsView.Columns["PackageContainerLabel"].ColumnEdit = _packageEditor;
            _itemsView.Columns["Unit"].ColumnEdit = _unitEditor;
            // Row styling is hooked here once, so calling this method twice would attach the
            // handler twice.
            _itemsView.RowStyle += OnItemRowStyle;
        }

        private void ShowColumn(
            string fieldName,
            string caption,
            int width,
            bool editable,
            bool numeric,
            ref int index,
            string format = "n2",
            bool visible = true,
            string tooltipKey = null)
        {
            // Adds one bound column and fixes its caption, width, position, editability and
            // optional tooltip.
            GridColumn column = _itemsView.Columns.AddField(fieldName);
            column.Caption = caption;
            column.Width = width;
            // The minimum width is capped at 60, so a 230-wide column can shrink to 60 while a
            // 36-wide one never drops below 36.
            column.MinWidth = Math.Min(width, 60);
            column.Visible = visible;
            // Only visible columns consume a position: SelectedForBatch gets 0, SourceLineNumber
            // 1, CrossedOut 2, Name 3, hidden SupplierCode gets -1, and MatchedProductName
            // continues at 4.
            column.VisibleIndex = visible ? index++ : -1;
            column.OptionsColumn.AllowEdit = editable;
            if (tooltipKey != null)
            {
                column.ToolTip = Strings.Get(tooltipKey);
            }

            // The format string only takes effect for numeric columns; the "n2" default passed
            // with text columns is ignored.
            if (numeric)
            {
                column.DisplayFormat.FormatType = FormatType.Numeric;
                column.DisplayFormat.FormatString = format;
            }
        }

        /// <summary>Всё, что привязано к компании: настройки и файлы учёта.</summary>
        private InvoiceSettings ApplyCompanyScope(string companyId)
        {
            // The id is recorded only after all stores are built. If a store constructor throws,
            // the previous stores stay and the company is retried on the next tab selection.
            InvoiceSettings resolved = InvoiceSettings.Load(companyId);
            // The legacy id comes from the loaded settings and is passed to every path resolver,
            // so each store can still find data kept under the older company id.
            string legacyCompanyId = resolved.LegacyStorageCompanyId;
            var history = new InvoiceHistoryStore(InvoiceHistoryStore.ResolveRoot(companyId, legacyCompanyId));
            var learning = new InvoiceLearningStore(InvoiceLearningStore.ResolvePath(companyId, legacyCompanyId));
            // Очередь и снимок справочников приклеены к компании так же, как учёт:
            // решив перейти на другую компанию, попадаешь в её очередь, а не в чужую.
            var importQueue = new InvoiceImportQueue(InvoiceImportQueue.ResolvePath(companyId, legacyCompanyId));
            var catalogSnapshot = new SyrveCatalogSnapshotStore(SyrveCatalogSnapshotStore.ResolvePath(companyId, legacyCompanyId));
            _history = history;
            _learning = learning;
            _importQueue = importQueue;
            _catalogSnapshot = catalogSnapshot;
            _lastCompanyId = companyId;
            return resolved;
        }

        /// <summary>Запоминает предпочтение на машине: переключатель живёт только
        /// в окне, без явного сохранения каждый новый старт снова его выключал бы.</summary>
        private void SaveAutoPostPreference(bool enabled)
        {
            // Settings are reloaded from storage right before saving, so only the auto-post flag
            // changes and other fields keep their stored values.
            InvoiceSettings settings = InvoiceSettings.Load(CurrentCompany.Id);
            settings.AutoPostEnabled = enabled;
            settings.Save();
        }

        /// <summary>Рабочая область принадлежит открытой компании: при её смене
        /// окно переключается на её настройки и справочники.</summary>
        private bool ApplyCompanyScopeIfChanged()
        {
            string companyId = CurrentCompany.Id;
            // Matching the last applied id means the stores already belong to this company, and
            // the catalog is left to the caller.
            if (companyId == _lastCompanyId)
            {
                return false;
            }

            // If the user declines to discard the open invoice, _lastCompanyId stays unchanged, so
            // the next tab selection asks again.
            if (!ConfirmDiscardCurrentInvoice())
            {
                return false;
            }

            // The settings returned here are not used; only the rebuilt stores matter for the
            // reload that follows.
            ApplyCompanyScope(companyId);
            LoadCatalog();
            // Счётчик сверяется с новой компанией — иначе в ней висела бы квота
            // предыдущей до первого свежего запроса.
            RefreshOcrBudgetIndicatorAsync();
            UpdateQueueCaption();
            // The result only reports that a switch happened, not whether the catalog load inside
            // it succeeded.
            return true;
        }

        /// <summary>Данные компании подтягиваются при выборе вкладки.</summary>
        public bool RefreshForTabSelected()
        {
            // При смене компании загрузка справочников выполняется внутри переключения.
            return ApplyCompanyScopeIfChanged() || LoadCatalog();
        }

        /// <summary>Перезагружает и справочники, и номенклатуру. Возвращает
        /// признак успешной загрузки.</summary>
        public bool LoadCatalog()
        {
            // A manual reload, so the status text gets no automatic prefix.
            return LoadCatalog(automatic: false);
        }

        private bool LoadCatalog(bool automatic)
        {
            // A load already in progress makes this call a no-op that reports failure, which also
            // covers re-entry from UI events raised during the load.
            if (_catalogRefreshing)
            {
                return false;
            }

            try
            {
                _catalogRefreshing = true;
                // В процессе загрузки кнопки отключены — иначе второй запрос накладывался
                // бы на первый.
                _reloadCatalogButton.Enabled = false;
                _reloadReferencesButton.Enabled = false;
                // Nothing is assigned until products and references have both loaded, so a failure
                // here leaves the previous catalog in place.
                IReadOnlyList<CatalogProduct> products = _productCatalog.Load();
                _references = _referenceCatalog.Load();
                _measureUnits = _productCreator.LoadOptions().Units;
                // The matcher must hold the new products before the editors are refilled and the
                // lines rematched below.
                _matcher.LoadProducts(products);
                // Refilling the editors restores or recognizes the supplier first, and
                // RematchLines then uses that supplier's preferred products.
                PopulateReferenceEditors();
                RematchLines();
                // The timestamp is set only after a successful load; RefreshCatalogIfStale
                // measures freshness from it.
                _catalogUpdatedAtUtc = DateTime.UtcNow;
                // Сбой записи снимка не роняет загрузку: справочники уже обновлены,
                // показывается только сообщение об ошибке кэша.
                try
                {
                    _catalogSnapshot.Save(products, _references, _catalogUpdatedAtUtc.Value);
                }
                catch (Exception saveEx)
                {
                    _status.Text = Strings.Format("Catalog_CacheSaveFailed", saveEx.Message);
                    // Returning inside the catch still runs the finally block, so the buttons are
                    // re-enabled and the flag is cleared.
                    return true;
                }
                _status.Text = (automatic ? Strings.Get("Catalog_AutoPrefix") : "")
                               + Strings.Format("Catalog_UpdatedSummary", products.Count, _references.Suppliers.Count, _references.Stores.Count);
                return true;
            }
            catch (Exception ex)
            {
                CrashLog.Write("InvoiceImportControl.LoadCatalog", ex);
                // Any failure in the load chain ends here; the status shows a readable description
                // with a fallback text, and the full exception goes to the crash log.
                _status.Text = Strings.Format("Catalog_LoadFailed", UserFacingError.Describe(ex, Strings.Get("Catalog_LoadFailedFallback")));
                return false;
            }
            finally
            {
                _catalogRefreshing = false;
                _reloadCatalogButton.Enabled = true;
                _reloadReferencesButton.Enabled = true;
            }
        }

        private void InitializeDeferredState()
        {
            // Runs only once per control and never after disposal; the flag is set before the
            // work, so an exception partway through does not cause a retry.
            if (_deferredStateInitialized || IsDisposed)
            {
                return;
            }

            _deferredStateInitialized = true;
            // Кэш даёт мгновенную картину. Свежий набор подтягивается в конце,
            // если кэш устарел.
            LoadCachedCatalog();
            // The queue is pruned before resuming, so a pruned item is never chosen as the active
            // one.
            PruneQueue();
            // Остаток квоты распознавания — асинхронно, чтобы не задерживать показ окна.
            RefreshOcrBudgetIndicatorAsync();
            // Обновление плагина — тоже асинхронно.
            CheckAndApplyPluginUpdateAsync();

            // An item left active by an earlier session takes priority over starting a new one.
            if (_importQueue.TryResumeActiveItem(out InvoiceQueueItem unfinished))
            {
                if (LoadQueuedItem(unfinished))
                {
                    _status.Text = unfinished.Status == InvoiceQueueItemStatus.Recognized
                        ? Strings.Get("Queue_ResumedRecognized")
                        : Strings.Get("Queue_ResumedUnfinished");
                }
                else
                {
                    // An unfinished item that cannot be loaded is closed; the next item is not
                    // started until a later call.
                    _importQueue.CompleteActive();
                }
            }
            else if (_importQueue.TryStartNextItem(out InvoiceQueueItem first) && !LoadQueuedItem(first))
            {
                // Битый файл снимается, а не выбрасывается: очередь не уходит с остановом
                // на первом же проблемном вложении.
                _importQueue.CompleteActive();
            }

            UpdateQueueCaption();
            // This runs last, so if an invoice loaded from the queue is open and unsaved, the
            // staleness check skips the background reload.
            RefreshCatalogIfStale();
        }

        /// <summary>Показывает сохранённый снимок справочников, если он есть.</summary>
        private void LoadCachedCatalog()
        {
            // A missing snapshot returns null, and the control then starts with empty references
            // until LoadCatalog runs.
            SyrveCatalogSnapshotStore.CatalogSnapshot snapshot = _catalogSnapshot.Load();
            if (snapshot == null)
            {
                return;
            }

            // Taking the snapshot's own save time means a recent cache counts as fresh and
            // suppresses the automatic reload.
            _catalogUpdatedAtUtc = snapshot.SavedAtUtc;
            _references = snapshot.References;
            _matcher.LoadProducts(snapshot.Products);
            PopulateReferenceEditors();
            RematchLines();
        }

        private void RefreshCatalogIfStale()
        {
            // Идущая накладная не должна внезапно перерассчитываться фоновым обновлением.
            if (_catalogRefreshing || _isBusy || (_invoice != null && !_invoiceSaved))
            {
                return;
            }

            // With no timestamp at all, the catalog always counts as stale; otherwise it is
            // reloaded only once CatalogFreshFor has passed since the last save or load.
            if (_catalogUpdatedAtUtc.HasValue && DateTime.UtcNow - _catalogUpdatedAtUtc.Value < CatalogFreshFor)
            {
                return;
            }

            LoadCatalog(automatic: true);
        }

        private void PopulateReferenceEditors()
        {
            // The current selections are captured as ids before the lists are cleared, because
            // clearing drops the selection and new reference objects replace the old ones.
            Guid? previousSupplierId = GetSelectedReference<SyrveSupplier>(_syrveSupplier)?.Id;
            Guid? previousStoreId = GetSelectedReference<SyrveStore>(_headerStore)?.Id;
            Guid? previousConceptionId = GetSelectedReference<SyrveConception>(_conception)?.Id;

            _syrveSupplier.Properties.Items.Clear();
            // The search entry is always the first supplier item; OnSyrveSupplierChanged
            // recognizes it by its empty id.
            _syrveSupplier.Properties.Items.Add(SearchOtherSupplier);
            foreach (SyrveSupplier supplier in _references.Suppliers)
            {
                _syrveSupplier.Properties.Items.Add(supplier);
            }

            _headerStore.Properties.Items.Clear();
            _storeEditor.Items.Clear();
            foreach (SyrveStore store in _references.Stores)
            {
                _headerStore.Properties.Items.Add(store);
                // The header picker holds store objects, while the grid cell editor holds only
                // names, because the StoreName column is bound to text.
                _storeEditor.Items.Add(store.Name);
            }

            _unitPicker.Properties.Items.Clear();
            _unitEditor.Items.Clear();
            foreach (MeasureUnit unit in _measureUnits)
            {
                _unitPicker.Properties.Items.Add(unit);
                // Units follow the same split: objects for the header picker, NameLocal strings
                // for the grid cell.
                _unitEditor.Items.Add(unit.NameLocal);
            }
            _conception.Properties.Items.Clear();
            foreach (SyrveConception conception in _references.Conceptions)
            {
                _conception.Properties.Items.Add(conception);
            }

            // When an invoice is open, its recognized supplier and stored header store take
            // precedence over the earlier selection.
            SelectRecognizedSupplier();
            // Перезагрузки справочника не должны переключать текущий документ.
            // Если прежний выбор сбросился, восстанавливаем его явно.
            if (previousSupplierId.HasValue && GetSelectedReference<SyrveSupplier>(_syrveSupplier) == null)
            {
                SyrveSupplier restored = _references.Suppliers.FirstOrDefault(item => item.Id == previousSupplierId.Value);
                if (restored != null)
                {
                    // The restored supplier comes from the list that was just added, so IndexOf
                    // finds that same instance.
                    _syrveSupplier.SelectedIndex = _syrveSupplier.Properties.Items.IndexOf(restored);
                }
            }

            if (previousStoreId.HasValue && GetSelectedReference<SyrveStore>(_headerStore) == null)
            {
                SyrveStore restored = _references.Stores.FirstOrDefault(item => item.Id == previousStoreId.Value);
                if (restored != null)
                {
                    _headerStore.SelectedIndex = _headerStore.Properties.Items.IndexOf(restored);
                }
            }

            // The conception has no recognition step, so any previous choice still present in the
            // new references is reselected.
            if (previousConceptionId.HasValue)
            {
                SyrveConception restored = _references.Conceptions.FirstOrDefault(item => item.Id == previousConceptionId.Value);
                if (restored != null)
                {
                    _conception.SelectedIndex = _conception.Properties.Items.IndexOf(restored);
                }
            }

            // Store mode is applied last, so a header store still empty after restoring can be
            // derived from the line stores.
            ApplyStoreMode();
        }

        private void RematchLines()
        {
            // Ручной и выученный выбор не трогаем; остальные строки сопоставляем
            // заново с учётом товаров выбранного поставщика.
            ISet<Guid> preferredProductIds = GetPreferredProductIdsForCurrentSupplier();
            foreach (ParsedLine line in _lines)
            {
                // Lines the user picked by hand or that were filled from learned memory keep their
                // product through every reload.
                if (line.ManuallySelected || line.LearnedMatch)
                {
                    continue;
                }

                _matcher.Match(line, preferredProductIds);
            }

            // Повторно подбираем упаковки — продукт мог смениться.
            ResolvePackagesForLines(_lines, false, out _, out _);
            _itemsView.RefreshData();
        }

        private ISet<Guid> GetPreferredProductIdsForCurrentSupplier()
        {
            SyrveSupplier supplier = GetSelectedReference<SyrveSupplier>(_syrveSupplier);
            // Preferred products are the ones the learning store recorded for this supplier.
            return supplier == null ? null : _learning.GetSupplierProducts(supplier.Id);
        }

        private void SelectRecognizedSupplier()
        {
            if (_invoice == null)
            {
                return;
            }

            // A case-insensitive exact name match against the catalog is tried first; the learned
            // lookup by recognized name runs only when it finds nothing.
            SyrveSupplier fromToken = _references.Suppliers.FirstOrDefault(
                item => string.Equals(item.Name, _invoice.Supplier, StringComparison.OrdinalIgnoreCase));
            Guid? learnedSupplierID = fromToken == null
                ? _learning.FindSupplier(_invoice.Supplier)
                : null;
            // An explicit Syrve supplier id stored on the invoice wins over both; otherwise the
            // name match wins, then the learned id, and if the id is not in the current list the
            // result is null.
            SyrveSupplier matched =
                !_invoice.SyrveSupplierId.HasValue
                ? fromToken ?? (learnedSupplierID.HasValue
                    ? _references.Suppliers.FirstOrDefault(item => item.Id == learnedSupplierID.Value)
                    : null)
                : _references.Suppliers.FirstOrDefault(item => item.Id == _invoice.SyrveSupplierId.Value);
            // With no match the selection is cleared to -1 instead of keeping the previous
            // supplier.
            _syrveSupplier.SelectedIndex = matched != null ? _syrveSupplier.Properties.Items.IndexOf(matched) : -1;
            if (matched == null)
            {
                _supplierMatchCaption.Text = Strings.Get("Supplier_NotFoundIndicator");
                // A missing supplier shows a warning caption in red.
                _supplierMatchCaption.Appearance.ForeColor = Color.FromArgb(190, 60, 40);
            }
            else if (fromToken == null && learnedSupplierID.HasValue)
            {
                // A supplier found only through learned memory is marked as coming from memory, in
                // muted grey.
                _supplierMatchCaption.Text = Strings.Get("Common_FromMemory");
                _supplierMatchCaption.Appearance.ForeColor = Color.FromArgb(120, 120, 120);
            }
            else
            {
                _supplierMatchCaption.Text = "";
            }

            // The header store is always reselected from the invoice, even when no supplier
            // matched.
            SelectStoredHeaderStore();
        }

        private void OnSyrveSupplierChanged()
        {
            SyrveSupplier selected = GetSelectedReference<SyrveSupplier>(_syrveSupplier);
            // The search sentinel opens the picker and returns without marking the invoice changed
            // or applying learned defaults.
            if (selected != null && selected.Id == Guid.Empty)
            {
                // «Найти другого» — не поставщик, а вход в поиск.
                OpenSupplierPicker();
                return;
            }

            _supplierMatchCaption.Text = "";
            MarkInvoiceChanged();
            ApplyLearnedDefaults();
        }

        private void OpenSupplierPicker()
        {
            // The picker starts from the supplier text shown in the header field.
            SyrveSupplier picked = SupplierPicker.Show(
                this,
                _references.Suppliers,
                _supplier.Text);

            // Cancelling the picker falls back to the invoice's stored supplier id, and when there
            // is none the selection is cleared, so the combo box never stays on the search entry.
            SyrveSupplier target = picked ?? (_invoice?.SyrveSupplierId.HasValue == true
                ? _references.Suppliers.FirstOrDefault(item => item.Id == _invoice.SyrveSupplierId.Value)
                : null);
            _syrveSupplier.SelectedIndex = target != null ? _syrveSupplier.Properties.Items.IndexOf(target) : -1;
        }

        /// <summary>При выборе поставщика подставляем выученные товары и склады строк.</summary>
        private void ApplyLearnedDefaults()
        {
            // The flag blocks re-entry from change events raised while lines are updated.
            if (_applyingLearnedDefaults || _invoice == null)
            {
                return;
            }

            SyrveSupplier supplier = GetSelectedReference<SyrveSupplier>(_syrveSupplier);
            if (supplier == null)
            {
                return;
            }

            _applyingLearnedDefaults = true;
            try
            {
                foreach (ParsedLine line in _lines)
                {
                    if (!line.ManuallySelected)
                    {
                        // A learned product for this supplier and supplier code replaces any
                        // automatic match, but only if that product is still in the matcher's
                        // catalog.
                        Guid? learnedProductId = _learning.FindProduct(supplier.Id, line.SupplierCode);
                        CatalogProduct product = learnedProductId.HasValue
                            ? _matcher.Products.FirstOrDefault(item => item.Id == learnedProductId.Value)
                            : null;
                        if (product != null)
                        {
                            line.MatchedProductId = product.Id;
                            line.MatchedProductName = product.Name;
                            line.MatchedProductGroupName = product.GroupName;
                            // A learned product counts as an exact, confirmed match with a score
                            // of 100, and LearnedMatch makes RematchLines skip the line from then
                            // on.
                            line.MatchScore = 100;
                            line.Kind = MatchKind.Exact;
                            line.Confirmed = true;
                            line.LearnedMatch = true;
                        }
                    }

                    // A learned store fills in only where the line has a product and no store yet,
                    // so stores the user has set are kept.
                    if (line.MatchedProductId.HasValue && !line.StoreId.HasValue)
                    {
                        Guid? storeID = _learning.FindStore(supplier.Id, line.MatchedProductId.Value);
                        SyrveStore store = storeID.HasValue
                            ? _references.Stores.FirstOrDefault(item => item.Id == storeID.Value)
                            : null;
                        if (store != null)
                        {
                            line.StoreId = store.Id;
                            line.StoreName = store.Name;
                        }
                    }

                    // Price changes are checked on every line, matched or not, before the warning
                    // notices are rebuilt once after the loop.
                    CheckPriceChange(line, supplier.Id);
                }

                // Упаковка и магазин поставщика подтягиваются без лишних сообщений.
                ResolvePackagesForLines(_lines, false, out _, out _);
                RebuildPriceWarningNotices();
                // Deriving the header store comes after the line stores are filled, so learned
                // stores can decide it.
                TryDeriveHeaderStoreFromLines();
            }
            finally
            {
                _applyingLearnedDefaults = false;
            }

            // The grid refresh and summary run after the flag is cleared, so any handler they
            // trigger is not blocked.
            _itemsView.RefreshData();
            UpdateSummary();
        }

        private void SelectStoredHeaderStore()
        {
            SyrveStore store = _invoice?.HeaderStoreId.HasValue == true
                ? _references.Stores.FirstOrDefault(item => item.Id == _invoice.HeaderStoreId.Value)
                : null;
            // An invoice without a header store, or with one not in the current references, clears
            // the picker.
            _headerStore.SelectedIndex = store != null ? _headerStore.Properties.Items.IndexOf(store) : -1;
        }

        private static T GetSelectedReference<T>(ComboBoxEdit editor) where T : class
        {
            int index = editor.SelectedIndex;
            // Returns null for a missing selection, an out-of-range index or an item of another
            // type.
            return index >= 0 && index < editor.Properties.Items.Count ? editor.Properties.Items[index] as T : null;
        }

        private void ApplyStoreMode()
        {
            bool singleStore = _singleStore.Checked;
            GridColumn storeColumn = _itemsView.Columns["StoreName"];
            if (storeColumn != null)
            {
                // In single-store mode the per-line store column is hidden and read-only, and the
                // button that copies a store to the lines is disabled.
                storeColumn.OptionsColumn.AllowEdit = !singleStore;
                storeColumn.Visible = !singleStore;
            }

            _applyStoreButton.Enabled = !singleStore;
            _itemsView.RefreshData();
            TryDeriveHeaderStoreFromLines();
        }

        private void TryDeriveHeaderStoreFromLines()
        {
            // Runs only in single-store mode and only while the header store is empty, so an
            // explicit choice is never replaced.
            if (!_singleStore.Checked || GetSelectedReference<SyrveStore>(_headerStore) != null)
            {
                return;
            }

            // The most frequent line store wins: three lines in store A and one in B give A. Ties
            // go to the store that appears first, because GroupBy keeps first-appearance order and
            // the sort is stable.
            Guid? candidateStoreId = _lines
                .Where(line => line.StoreId.HasValue)
                .GroupBy(line => line.StoreId.Value)
                .OrderByDescending(group => group.Count())
                .Select(group => (Guid?)group.Key)
                .FirstOrDefault();
            if (!candidateStoreId.HasValue)
            {
                return;
            }

            // A store id missing from the current references leaves the header empty.
            SyrveStore candidate = _references.Stores.FirstOrDefault(item => item.Id == candidateStoreId.Value);
            if (candidate != null)
            {
                _headerStore.SelectedIndex = _headerStore.Properties.Items.IndexOf(candidate);
            }
        }
    }
}
