/*
 * Drives the editable grid of parsed invoice lines and the header editors bound to the loaded
 * invoice. BindInvoice fills the header while _bindingHeader is set, loads the lines into _lines
 * with change notifications suspended, then rematches, applies learned defaults and attempts
 * excise allocation; ClearInvoice resets the same state. Cell edits go through OnItemValueChanged,
 * which flags the line, rematches it or recalculates its amounts, copies the value across a
 * multi-row selection and marks the invoice unsaved. Batch operations call PushUndoSnapshot before
 * changing lines, storing the whole list as JSON for Undo; _restoringUndo and _isBusy suppress
 * snapshots.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using InvoiceAI.Localization;
using InvoiceAI.Application.Importing;
using InvoiceAI.Application.Matching;
using InvoiceAI.Application.Packaging;
using InvoiceAI.Application.Pricing;
using InvoiceAI.Application.Recognition;
using InvoiceAI.Domain;
using Newtonsoft.Json;

namespace InvoiceAI.Presentation.Import {

    public sealed partial class InvoiceImportControl : UserControl, IDiscountPromptView
    {
        /// <summary>Pre-selects the store used by most parsed lines in the document
        /// header when a single store is used and none is selected yet.</summary>
        private void TryDeriveHeaderStoreFromLines()
        {
            // Runs only in single-store mode and never overrides a store the operator already
            // picked in the header combo.
            if (!_singleStore.Checked || GetSelectedReference<SyrveStore>(_headerStore) != null) {
                return;
            }
            // Picks the store id used by the most lines; for example, three lines on store A and
            // one on store B give A. Lines without a store are ignored. The cast to Guid? makes
            // FirstOrDefault return null rather than Guid.Empty when no line has a store.
            var candidateStoreId = _lines
                .Where(line => line.StoreId.HasValue)
                .GroupBy(line => line.StoreId.Value)
                .OrderByDescending(group => group.Count())
                .Select(group => (Guid?)group.Key)
                .FirstOrDefault();
            if (!candidateStoreId.HasValue) {
                return;
            }
            // The winning id must also exist in the loaded store references; otherwise the header
            // stays unselected.
            var match = _references.Stores.FirstOrDefault(item => item.Id == candidateStoreId.Value);
            if (match != null) {
                _headerStore.SelectedIndex = _headerStore.Properties.Items.IndexOf(match);
            }
        }

        /// <summary>Applies the header store to selected lines or, when nothing is
        /// selected, to every line in the document (the batch shortcut).</summary>
        private void ApplyHeaderStore()
        {
            var store = GetSelectedReference<SyrveStore>(_headerStore);
            if (store == null) {
                _status.Text = Strings.Get("Store_SelectFirst");
                return;
            }
            var selected = GetSelectedLines();
            // The cast gives both branches of the conditional one type; with no selection, every
            // line in the document is the target.
            var target = selected.Count > 0 ? selected : (IEnumerable<ParsedLine>)_lines;
            // The snapshot is taken before any store is written, so Undo restores the previous
            // stores.
            PushUndoSnapshot();
            foreach (var line in target) {
                line.StoreId = store.Id;
                line.StoreName = store.Name;
            }
            // The store is set directly on the line objects, so the grid has to be told to redraw.
            _itemsView.RefreshData();
            MarkInvoiceChanged();
            _status.Text = selected.Count > 0
                ? Strings.Format("Store_AppliedToSelected", selected.Count)
                : Strings.Get("Store_AppliedToAll");
        }

        private IReadOnlyList<ParsedLine> GetSelectedLines()
        {
            var selectedRows = new HashSet<ParsedLine>(
                _itemsView.GetSelectedCells()
                    .Where(cell => cell.RowHandle >= 0)
                    .Select(cell => _itemsView.GetRow(cell.RowHandle) as ParsedLine)
                    .Where(line => line != null)
                    .Distinct());
            return _lines.Where(line => line.SelectedForBatch || selectedRows.Contains(line)).ToList();
        }

        private void AddManualLine()
        {
            const decimal defaultQuantity = 1m;
            PushUndoSnapshot();
            // Operator-added lines start with an empty name and quantity 1. The AddedByOperator
            // flag later keeps them out of the count that DeleteSelectedLines reports to the
            // session.
            var line = new ParsedLine { Name = "", Quantity = defaultQuantity, AddedByOperator = true };
            _session.LineAdded();
            _lines.Add(line);
            _itemsView.RefreshData();
            // Focuses the new last row so the operator can type into it immediately.
            _itemsView.FocusedRowHandle = _itemsView.RowCount - 1;
            UpdateSummary();
            MarkInvoiceChanged();
            UpdateCreateProductAvailability();
        }

        private void DeleteSelectedLines()
        {
            var selected = GetSelectedLines();
            if (selected.Count == 0) {
                return;
            }
            // Lines already sent to Syrve are never removed. If every selected line was sent,
            // nothing changes and only the status explains why.
            var removable = selected.Where(line => !line.SentToSyrve).ToList();
            if (removable.Count == 0) {
                _status.Text = Strings.Get("Import_CannotDeleteSentLines");
                return;
            }
            PushUndoSnapshot();
            // The session is told only how many recognised lines were removed; deleting three
            // lines, one of them operator-added, reports 2.
            _session.LinesDeleted(removable.Count(line => !line.AddedByOperator));
            foreach (var line in removable) {
                _lines.Remove(line);
            }
            _itemsView.RefreshData();
            UpdateSummary();
            MarkInvoiceChanged();
            UpdateCreateProductAvailability();
            _status.Text = Strings.Format("Import_LinesDeleted", removable.Count);
        }

        /// <summary>
        /// Keeps a multi-cell selection inside one column, which is what
        /// FillSelectionWithEditedValue copies along. _enforcingCellSelection stops this method
        /// from re-entering through the selection changes it makes itself. _restoringUndo leaves
        /// the selection alone during an undo.
        /// </summary>
        private void EnforceSingleColumnCellSelection()
        {
            if (_enforcingCellSelection || _restoringUndo) {
                return;
            }
            var cells = _itemsView.GetSelectedCells();
            if (cells.Length <= 1) {
                return;
            }
            // The focused column wins; without one, the column of the last selected cell is used.
            // For example, Quantity cells in rows 1–2 plus a price cell in row 3, with focus on
            // Quantity, keeps only the two Quantity cells.
            var targetColumn = _itemsView.FocusedColumn ?? cells[cells.Length - 1].Column;
            if (cells.All(cell => cell.Column == targetColumn)) {
                return;
            }
            // The finally block clears the flag even if a selection call throws, so later
            // selection changes are enforced again.
            _enforcingCellSelection = true;
            try {
                var cellsInColumn = cells.Where(cell => cell.Column == targetColumn).ToArray();
                _itemsView.ClearSelection();
                foreach (var cell in cellsInColumn) {
                    _itemsView.SelectCell(cell.RowHandle, cell.Column);
                }
            }
            finally {
                _enforcingCellSelection = false;
            }
        }

        /// <summary>
        /// Fills the in-place editor's choices just before it opens. The package column gets
        /// package choices for the focused line; the matched-product column gets a freshly built
        /// candidate list.
        /// </summary>
        private void OnShowingEditor(object sender, CancelEventArgs e)
        {
            var line = _itemsView.GetFocusedRow() as ParsedLine;
            if (line == null) {
                return;
            }
            if (_itemsView.FocusedColumn?.FieldName == nameof(ParsedLine.PackageContainerLabel)) {
                PopulatePackageChoices(line);
                return;
            }
            if (_itemsView.FocusedColumn?.FieldName != nameof(ParsedLine.MatchedProductName)) {
                return;
            }
            // All three collections are rebuilt together so the editor items, the label-to-product
            // map and _shownRanking (candidate ids in display order) stay aligned.
            _productEditor.Items.Clear();
            _productChoices.Clear();
            _shownRanking.Clear();
            // The search-other-product entry always comes first, ahead of the ranked candidates.
            _productEditor.Items.Add(SearchOtherProduct);
            foreach (var candidate in DropdownCandidates.For(line, _matcher, 25)) {
                var label = CandidateLabel(candidate.Key, candidate.Value);
                // Two candidates with the same score, name and group would give the same label.
                // The later one gets the first 8 hex digits of its id appended, so the dictionary
                // key differs and the operator can tell them apart.
                if (_productChoices.ContainsKey(label)) {
                    label += "  [" + candidate.Key.Id.ToString("N").Substring(0, 8) + "]";
                }
                _productChoices[label] = candidate.Key;
                _shownRanking.Add(candidate.Key.Id);
                _productEditor.Items.Add(label);
            }
        }

        /// <summary>
        /// The score is right-aligned in three characters, and the group follows after a dash when
        /// present; for example, score 87, name Milk and group Dairy give " 87%  Milk  — Dairy".
        /// </summary>
        private static string CandidateLabel(CatalogProduct product, int score)
        {
            var group = string.IsNullOrWhiteSpace(product.GroupName) ? "" : "  — " + product.GroupName;
            return string.Format("{0,3}%  {1}{2}", score, product.Name, group);
        }

        private CatalogProduct FindMatchedProduct(ParsedLine line)
        {
            // Returns null for a missing line or an unmatched line instead of querying the
            // matcher.
            if (line == null || !line.MatchedProductId.HasValue) {
                return null;
            }
            return _matcher.Find(line.MatchedProductId.Value);
        }

        /// <summary>
        /// Colours are checked in priority order and the first rule that applies wins: not found,
        /// suspicious package ratio, unconfirmed suspicious match, crossed out, otherwise matched.
        /// So an unmatched crossed-out line shows as not found. Negative row handles are not data
        /// rows and are skipped.
        /// </summary>
        private void OnItemRowStyle(object sender, RowStyleEventArgs e)
        {
            if (e.RowHandle < 0) {
                return;
            }
            var line = _itemsView.GetRow(e.RowHandle) as ParsedLine;
            if (line == null) {
                return;
            }
            if (!line.MatchedProductId.HasValue) {
                e.Appearance.BackColor = LegendNotFound;
                return;
            }
            if (PackageResolver.IsSuspiciousPackageRatio(line, FindMatchedProduct(line))) {
                e.Appearance.BackColor = LegendSuspiciousPackage;
                return;
            }
            if (line.Kind == MatchKind.Suspicious && !line.Confirmed) {
                e.Appearance.BackColor = LegendNeedsConfirmation;
                return;
            }
            if (line.CrossedOut) {
                e.Appearance.BackColor = LegendCrossedOut;
                return;
            }
            e.Appearance.BackColor = LegendMatched;
        }

        private void SetBusy(bool busy, string status)
        {
            // The flag is set before anything else; PushUndoSnapshot reads it to skip snapshots
            // while busy.
            _isBusy = busy;
            _selectButton.Enabled = !busy;
            UpdateRecognizeAvailability();
            _reloadCatalogButton.Enabled = !busy;
            _createSupplierButton.Enabled = !busy;
            _historyButton.Enabled = !busy;
            _queueButton.Enabled = !busy;
            // Saving a draft needs a loaded invoice as well as an idle control.
            _saveDraftButton.Enabled = !busy && _invoice != null;
            UpdateDocumentDiscountAvailability();
            UpdateCreateProductAvailability();
            // A null status leaves the current status text unchanged.
            if (status != null) {
                _status.Text = status;
            }
        }

        private void BindInvoice(ParsedInvoice invoice)
        {
            _invoice = invoice;
            // A newly bound invoice counts as unsaved and has no saved document id yet.
            _invoiceSaved = false;
            _savedDocumentId = null;
            // While this flag is set, UpdateInvoiceHeader and TryAutoAllocateExcise return early,
            // so filling the editors does not write back into the invoice or trigger allocation.
            _bindingHeader = true;
            try {
                _invoiceNumber.Text = invoice.InvoiceNumber ?? "";
                _invoiceDate.EditValue = invoice.InvoiceDate;
                _dueDate.EditValue = invoice.DueDate;
                _supplier.Text = invoice.Supplier ?? "";
                _currency.Text = invoice.Currency ?? "";
                _totalWithoutVat.Text = FormatAmount(invoice.TotalWithoutVat);
                _totalAmount.Text = FormatAmount(invoice.TotalWithVat);
                _vatAmount.Text = FormatAmount(invoice.VatAmount);
                _exciseAmount.Text = FormatAmount(invoice.ExciseAmount);
                // Once excise has been allocated to lines, the amount is locked in the editor.
                _exciseAmount.Properties.ReadOnly = invoice.ExciseAllocated;
            }
            finally {
                _bindingHeader = false;
            }
            // Snapshots of the previous invoice's lines must not be restorable into this one.
            ResetUndoStack();
            _session.Start();
            // Notifications are off while the list is refilled; the single ResetBindings below
            // then refreshes the grid once instead of once per line.
            _lines.RaiseListChangedEvents = false;
            _lines.Clear();
            foreach (var line in invoice.Items) {
                _lines.Add(line);
            }
            _lines.RaiseListChangedEvents = true;
            RebuildCrossedOutNotices();
            _lines.ResetBindings();
            _itemsView.RefreshData();
            _warnings.Text = InvoiceWarningsFormatter.Build(invoice);
            SelectRecognizedSupplier();
            UpdateSupplierActions();
            // Order matters: lines are rematched before learned defaults and the summary are
            // applied.
            RematchLines();
            ApplyLearnedDefaults();
            UpdateSummary();
            _conception.SelectedIndex = -1;
            _saveDraftButton.Enabled = true;
            UpdateCreateProductAvailability();
            // Runs last, after _bindingHeader has been cleared, because allocation returns early
            // while that flag is set.
            TryAutoAllocateExcise();
        }

        private void ResetUndoStack()
        {
            _undoStack.Clear();
            _undoButton.Enabled = false;
        }

        private void ClearInvoice()
        {
            ResetUndoStack();
            _invoice = null;
            // Guards the editor resets below so UpdateInvoiceHeader ignores them, as in
            // BindInvoice.
            _bindingHeader = true;
            try {
                _invoiceNumber.Text = "";
                _invoiceDate.EditValue = null;
                _dueDate.EditValue = null;
                _supplier.Text = "";
                _currency.Text = "";
                _totalWithoutVat.Text = "";
                _totalAmount.Text = "";
                _vatAmount.Text = "";
                _exciseAmount.Text = "";
                _exciseAmount.Properties.ReadOnly = false;
            }
            finally {
                _bindingHeader = false;
            }
            _lines.Clear();
            _warnings.Text = "";
            _summary.Text = "";
            _invoiceSaved = false;
            _savedDocumentId = null;
            // Clears the supplier, store and conception selections so nothing from the previous
            // invoice carries over.
            _syrveSupplier.SelectedIndex = -1;
            _headerStore.SelectedIndex = -1;
            _conception.SelectedIndex = -1;
            _supplierMatchCaption.Text = "";
            UpdateSupplierActions();
            _saveDraftButton.Enabled = false;
            _applyDocumentDiscountButton.Enabled = false;
            _applyDocumentDiscountButton.Visible = false;
            _createProductButton.Enabled = false;
            _createSelectedProductsButton.Enabled = false;
        }

        private void UpdateInvoiceHeader()
        {
            // Skips write-back while the editors are being filled programmatically or when no
            // invoice is loaded.
            if (_bindingHeader || _invoice == null) {
                return;
            }
            _invoice.InvoiceNumber = _invoiceNumber.Text.Trim();
            _invoice.Supplier = _supplier.Text.Trim();
            _invoice.Currency = _currency.Text.Trim();
            // The as-cast turns an empty or non-date editor value into null.
            _invoice.InvoiceDate = _invoiceDate.EditValue as DateTime?;
            _invoice.DueDate = _dueDate.EditValue as DateTime?;
            // Empty or unparsable excise text, parsed in the current culture, becomes null;
            // TryAutoAllocateExcise then returns early.
            _invoice.ExciseAmount = decimal.TryParse(_exciseAmount.Text, out var excise) ? (decimal?)excise : null;
            MarkInvoiceChanged();
        }

        private void TryAutoAllocateExcise()
        {
            // Allocation happens at most once per invoice and only for a positive excise amount.
            if (_bindingHeader || _invoice == null || _invoice.ExciseAllocated || !_invoice.ExciseAmount.HasValue || _invoice.ExciseAmount.Value <= 0) {
                return;
            }
            var result = ExciseAllocator.Allocate(_invoice, ExciseAllocator.DefaultRetailExciseRate);
            switch (result.Outcome) {
            case ExciseAllocationOutcome.Applied:
                _invoice.ExciseAllocated = true;
                // After a successful allocation the invoice is flagged and the field is locked, so
                // later calls return early instead of distributing the excise again.
                _exciseAmount.Properties.ReadOnly = true;
                _itemsView.RefreshData();
                UpdateSummary();
                MarkInvoiceChanged();
                var names = string.Join(", ", result.Lines.Select(line => line.Name));
                // The status names the lines that received excise and switches to the
                // low-confidence message when a tie-breaker decided between lines.
                _status.Text = Strings.Format(result.UsedTieBreaker ? "Excise_AppliedLowConfidence" : "Excise_Applied", names);
                break;
            // For ambiguous or not-found results only the status text changes; the invoice is left
            // as it was.
            case ExciseAllocationOutcome.Ambiguous:
                _status.Text = Strings.Get("Excise_Ambiguous");
                break;
            case ExciseAllocationOutcome.NotFound:
                _status.Text = Strings.Get("Excise_NotFound");
                break;
            }
        }

        private void OnItemValueChanged(object sender, CellValueChangedEventArgs e)
        {
            var line = _itemsView.GetRow(e.RowHandle) as ParsedLine;
            if (line == null) {
                return;
            }
            // Every edit counts toward line.Edits except product choice and the batch tick box.
            if (e.Column.FieldName != nameof(ParsedLine.MatchedProductName)
                && e.Column.FieldName != nameof(ParsedLine.SelectedForBatch)) {
                line.Edits = line.Edits + 1;
            }
            if (e.Column.FieldName == nameof(ParsedLine.MatchedProductName)) {
                ResolveProductChoice(line);
            }
            else if (e.Column.FieldName == nameof(ParsedLine.Name)
                     || e.Column.FieldName == nameof(ParsedLine.SupplierCode)) {
                // Editing the name (name edits are what the operator does to fix a
                // recognition mistake) or the supplier item code re-runs matching so
                // the corrected text actually changes the match - otherwise a wrong
                // match could only be fixed by hand, never by correcting the input.
                line.ManuallySelected = false;
                line.LearnedMatch = false;
                line.OperatorChoice = null;
                _lineMatcher.Match(line, SelectedSupplierId());
                // Packages are re-resolved for this one line after rematching; both out results
                // are discarded.
                ResolvePackagesForLines(new[] { line }, false, out _, out _);
            }
            else if (e.Column.FieldName == nameof(ParsedLine.StoreName)) {
                _references.ResolveLineStore(line);
            }
            else if (e.Column.FieldName == nameof(ParsedLine.PackageContainerLabel)) {
                ResolvePackageChoice(line);
            }
            else if (e.Column.FieldName == nameof(ParsedLine.Quantity) || e.Column.FieldName == nameof(ParsedLine.Unit)) {
                // Quantity and unit edits mark the packaging as operator-set.
                line.PackageManuallyEdited = true;
            }
            else if (EditedAmountColumns.Contains(e.Column.FieldName)) {
                line.AmountsManuallyEdited = true;
            }
            else if (e.Column.FieldName == nameof(ParsedLine.SelectedForBatch)) {
                // The batch tick changes no amounts, so recalculation, fill-down, summary and the
                // unsaved mark are skipped.
                UpdateCreateProductAvailability();
                return;
            }
            else if (e.Column.FieldName == nameof(ParsedLine.CrossedOut)) {
                RebuildCrossedOutNotices();
            }
            // The edited field name tells the calculator which value the operator changed. The
            // fill-down then copies that value to the other selected rows.
            LineAmountCalculator.Recalculate(line, e.Column.FieldName);
            FillSelectionWithEditedValue(e.Column, line, e.Value);
            _itemsView.RefreshData();
            UpdateSummary();
            MarkInvoiceChanged();
        }

        /// <summary>When multiple rows are selected and the operator edits one row's
        /// value, write the same value into every other selected row of the same
        /// column. Lets the operator set one value across many rows in a single
        /// edit. No effect on a single selected row — that's just the standard
        /// cell-edit save.</summary>
        private void FillSelectionWithEditedValue(GridColumn column, ParsedLine editedLine, object value)
        {
            // Only the fillable numeric columns and Unit are copied; other columns keep the
            // standard single-cell edit.
            var columnIsFillable = FillableNumericColumns.Contains(column.FieldName)
                                   || column.FieldName == nameof(ParsedLine.Unit);
            if (!columnIsFillable) {
                return;
            }
            // Only fill when the edited value is actually a value we can apply
            // verbatim — unit is a string, the rest are decimals.
            var isUnit = column.FieldName == nameof(ParsedLine.Unit);
            // Numeric columns need a boxed decimal; a cleared cell whose value is null stops the
            // fill.
            if (!isUnit && !(value is decimal)) {
                return;
            }
            var allSelected = _itemsView.GetSelectedCells();
            if (allSelected.Length <= 1) {
                return;
            }
            // Keeps cells in the edited column only, drops the edited line itself and lists each
            // other line once.
            var otherLines = allSelected
                .Where(cell => cell.Column == column && cell.RowHandle >= 0)
                .Select(cell => _itemsView.GetRow(cell.RowHandle) as ParsedLine)
                .Where(otherLine => otherLine != null && !ReferenceEquals(otherLine, editedLine))
                .Distinct()
                .ToList();
            if (otherLines.Count == 0) {
                return;
            }
            if (isUnit) {
                // If the value is not a string, the edited line's current unit is copied instead.
                var stringValue = value as string ?? editedLine.Unit;
                foreach (var line in otherLines) {
                    line.Unit = stringValue;
                    line.PackageManuallyEdited = true;
                }
                return;
            }
            var decimalValue = (decimal)value;
            foreach (var line in otherLines) {
                // Each branch sets the same manual-edit flag that OnItemValueChanged sets for that
                // column.
                switch (column.FieldName) {
                case nameof(ParsedLine.Quantity):
                    line.Quantity = decimalValue;
                    line.PackageManuallyEdited = true;
                    break;
                case nameof(ParsedLine.UnitPriceWithoutVat):
                    line.UnitPriceWithoutVat = decimalValue;
                    line.AmountsManuallyEdited = true;
                    break;
                case nameof(ParsedLine.UnitPriceWithVat):
                    line.UnitPriceWithVat = decimalValue;
                    line.AmountsManuallyEdited = true;
                    break;
                case nameof(ParsedLine.VatRate):
                    line.VatRate = decimalValue;
                    line.AmountsManuallyEdited = true;
                    break;
                }
                // Each filled line is recalculated as if edited directly; copying quantity 2 into
                // three other rows recomputes the amounts of all three.
                LineAmountCalculator.Recalculate(line, column.FieldName);
            }
        }

        /// <summary>Marks the loaded invoice as unsaved after an edit and refreshes
        /// the dependent actions.</summary>
        private void MarkInvoiceChanged()
        {
            if (_invoice == null) {
                return;
            }
            // Any edit clears the saved state and re-enables saving, even after an earlier save.
            _invoiceSaved = false;
            _saveDraftButton.Enabled = true;
            UpdateCreateProductAvailability();
            UpdateStepStates();
        }

        private void TogglePreviewPanel()
        {
            if (_bodySplit == null) {
                return;
            }
            // Records that the operator chose the panel state explicitly.
            _previewChosenByUser = true;
            _bodySplit.Panel2Collapsed = !_bodySplit.Panel2Collapsed;
            // The button caption names the action the next click will perform.
            _togglePreviewButton.Text = Strings.Get(_bodySplit.Panel2Collapsed ? "Import_ShowPreviewButton" : "Import_HidePreviewButton");
        }

        private void ConfirmMatches(IEnumerable<ParsedLine> lines)
        {
            // A null sequence is treated as empty. Only lines that have a match and are not yet
            // confirmed count.
            var pending = (lines ?? Enumerable.Empty<ParsedLine>())
                .Where(line => line.MatchedProductId.HasValue && !line.Confirmed)
                .ToList();
            // With nothing to confirm, no snapshot is pushed, so the undo history gets no empty
            // step.
            if (pending.Count == 0) {
                _status.Text = Strings.Get("Match_NoneUnconfirmed");
                return;
            }
            PushUndoSnapshot();
            foreach (var line in pending) {
                line.Confirmed = true;
            }
            _itemsView.RefreshData();
            UpdateSummary();
            MarkInvoiceChanged();
            _status.Text = Strings.Format("Match_ConfirmedCount", pending.Count);
        }

        private void PushUndoSnapshot()
        {
            // No snapshot is taken while an undo is being restored, when no invoice is loaded, or
            // while the control is busy.
            if (_restoringUndo || _invoice == null || _isBusy) {
                return;
            }
            // The entire line list is serialized, so later edits to the live line objects cannot
            // alter the stored snapshot.
            _undoStack.Add(JsonConvert.SerializeObject(_lines.ToList()));
            // The history is capped at UndoDepth by dropping the oldest snapshot; with a depth of
            // N, the (N+1)th push removes the first one.
            if (_undoStack.Count > UndoDepth) {
                _undoStack.RemoveAt(0);
            }
            _undoButton.Enabled = true;
        }

        private void Undo()
        {
            if (_undoStack.Count == 0) {
                return;
            }
            var snapshot = _undoStack[_undoStack.Count - 1];
            _undoStack.RemoveAt(_undoStack.Count - 1);
            // A null deserialization result is treated as an empty line list.
            var restored = JsonConvert.DeserializeObject<List<ParsedLine>>(snapshot) ?? new List<ParsedLine>();
            // The flag blocks snapshots and selection enforcement while the list is being rebuilt.
            _restoringUndo = true;
            try {
                _lines.RaiseListChangedEvents = false;
                _lines.Clear();
                foreach (var line in restored) {
                    _lines.Add(line);
                }
                _lines.RaiseListChangedEvents = true;
                if (_invoice != null) {
                    // The restored lines are new objects, so invoice.Items is repointed to them;
                    // otherwise the invoice would keep the pre-undo objects.
                    _invoice.Items = _lines.ToList();
                }
            }
            finally {
                _restoringUndo = false;
            }
            _lines.ResetBindings();
            _itemsView.RefreshData();
            // Package and crossed-out notices are rebuilt from the restored lines.
            RebuildPackageNotices();
            RebuildCrossedOutNotices();
            UpdateSummary();
            MarkInvoiceChanged();
            // The undo button stays enabled only while older snapshots remain.
            _undoButton.Enabled = _undoStack.Count > 0;
            _status.Text = Strings.Get("Undo_Done");
        }
    }
}
