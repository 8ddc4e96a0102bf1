/*
 * Lets the user review and correct recognized invoice lines in a DevExpress grid before import:
 * applying a store or unit to lines, adding and deleting lines, rematching a product when a line's
 * name or code changes, copying an edited value into other selected cells, and colouring rows by
 * match state. Header editors are filled from the ParsedInvoice and written back to it, with
 * _bindingHeader blocking write-back while the code fills them itself. Each batch edit first
 * pushes a JSON snapshot of _lines onto a bounded undo stack, then refreshes the grid and calls
 * MarkInvoiceChanged, which clears the saved flag and re-enables draft saving. _restoringUndo
 * blocks snapshots and selection enforcement while Undo swaps the list, and _isBusy also blocks
 * snapshots. Discount prompts from the discount controller are shown here as message boxes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using InvoiceAI.Application.Importing;
using InvoiceAI.Application.Packaging;
using InvoiceAI.Application.Pricing;
using InvoiceAI.Application.Recognition;
using InvoiceAI.Domain;
using InvoiceAI.Localization;
using Newtonsoft.Json;
using Resto.Data;

namespace InvoiceAI.Presentation.Import
{
    /// <summary>
    /// Control for editing recognized invoice lines before import.
    /// </summary>
    public sealed partial class InvoiceImportControl : UserControl, IDiscountPromptView
    {
        /// <summary>
        /// Copies the header store onto the selected lines, or onto every line when nothing is
        /// selected. With no store picked, it only sets a status message and changes no line.
        /// </summary>
        private void ApplyHeaderStore()
        {
            var store = GetSelectedReference<SyrveStore>(_headerStore);
            if (store == null)
            {
                _status.Text = Strings.Get("Store_SelectFirst");
                return;
            }

            // An empty selection means all lines, and the status message below reports which of
            // the two cases ran, using the same count.
            var selectedLines = GetSelectedLines();
            var targets = selectedLines.Count > 0 ? selectedLines : _lines;

            // One snapshot is taken before the loop, so a single Undo reverts the whole batch.
            PushUndoSnapshot();
            foreach (var line in targets)
            {
                line.StoreId = store.Id;
                line.StoreName = store.Name;
            }

            _itemsView.RefreshData();
            MarkInvoiceChanged();
            _status.Text = selectedLines.Count > 0
                ? Strings.Format("Store_AppliedToSelected", selectedLines.Count)
                : Strings.Get("Store_AppliedToAll");
        }

        /// <summary>
        /// Selection is the union of lines ticked through SelectedForBatch and lines owning any
        /// selected grid cell. Negative row handles are skipped. The result follows _lines order,
        /// not grid order, and holds each line once because _lines is filtered against the set. For
        /// example, two selected cells on one row plus another ticked row yield two lines.
        /// </summary>
        private IReadOnlyList<ParsedLine> GetSelectedLines()
        {
            var selectedRows = new HashSet<ParsedLine>(_itemsView.GetSelectedCells()
                .Where(cell => cell.RowHandle >= 0)
                .Select(cell => _itemsView.GetRow(cell.RowHandle) as ParsedLine)
                .Where(line => line != null)
                .Distinct());
            return _lines.Where(line => line.SelectedForBatch || selectedRows.Contains(line)).ToList();
        }

        /// <summary>
        /// Appends a blank line with quantity 1 and moves focus to the last grid row. The refresh
        /// must come first, so that RowCount already includes the new line.
        /// </summary>
        private void AddManualLine()
        {
            const int quantity = 1;
            PushUndoSnapshot();
            var line = new ParsedLine { Name = "", Quantity = quantity };
            _lines.Add(line);
            _itemsView.RefreshData();
            _itemsView.FocusedRowHandle = _itemsView.RowCount - 1;
            MarkInvoiceChanged();
            UpdateCreateProductAvailability();
        }

        private void DeleteSelectedLines()
        {
            // If every selected line was already sent, only a status message is shown. A mixed
            // selection deletes just the unsent lines and reports their count.
            var selected = GetSelectedLines();
            if (selected.Count == 0)
                return;
            // Sent lines are already in Syrve and are not deleted here.
            var deletable = selected.Where(line => !line.SentToSyrve).ToList();
            if (deletable.Count == 0)
            {
                _status.Text = Strings.Get("Import_CannotDeleteSentLines");
                return;
            }

            // The snapshot comes after both early returns, so no undo entry is recorded when
            // nothing is deleted.
            PushUndoSnapshot();
            // Remove from _lines, not by row handle — the grid order can differ from the
            // underlying list.
            foreach (var line in deletable)
                _lines.Remove(line);
            _itemsView.RefreshData();
            MarkInvoiceChanged();
            UpdateCreateProductAvailability();
            _status.Text = Strings.Format("Import_LinesDeleted", deletable.Count);
        }

        /// <summary>
        /// Keeps a multi-cell selection inside one column: the focused column, or else the column
        /// of the last selected cell. Cells in other columns are dropped. The flag makes any call
        /// that arrives while cells are being reselected return at once.
        /// </summary>
        private void EnforceSingleColumnCellSelection()
        {
            if (_enforcingCellSelection || _restoringUndo)
                return;

            var selectedCells = _itemsView.GetSelectedCells();
            if (selectedCells.Length <= 1)
                return;

            // Example: Quantity cells on rows 1 and 2 plus a Unit cell on row 3, with Quantity
            // focused, leave only the two Quantity cells selected.
            var targetColumn = _itemsView.FocusedColumn ?? selectedCells[selectedCells.Length - 1].Column;
            if (selectedCells.All(cell => ReferenceEquals(cell.Column, targetColumn)))
                return;

            _enforcingCellSelection = true;
            try
            {
                var sameColumnCells = selectedCells.Where(cell => ReferenceEquals(cell.Column, targetColumn)).ToArray();
                _itemsView.ClearSelection();
                foreach (var cell in sameColumnCells)
                    _itemsView.SelectCell(cell.RowHandle, cell.Column);
            }
            finally
            {
                _enforcingCellSelection = false;
            }
        }

        /// <summary>
        /// Fills dropdown items just before an editor opens. The package column gets its own
        /// choices. The product column gets SearchOtherProduct first, then the ranked candidates,
        /// and _productChoices maps each label back to its product so the chosen text can be
        /// resolved.
        /// </summary>
        private void OnShowingEditor(object sender, CancelEventArgs e)
        {
            var line = _itemsView.GetFocusedRow() as ParsedLine;
            if (line == null)
                return;
            if (_itemsView.FocusedColumn?.FieldName == "PackageContainerLabel")
            {
                PopulatePackageChoices(line);
                return;
            }

            if (_itemsView.FocusedColumn?.FieldName != nameof(ParsedLine.MatchedProductName))
                return;

            _productEditor.Items.Clear();
            _productChoices.Clear();
            _productEditor.Items.Add(SearchOtherProduct);
            foreach (var candidate in _matcher.RankCandidates(line.Name, UndoDepth, null))
            {
                var label = CandidateLabel(candidate.Key, candidate.Value);
                // Two candidates with the same label are told apart by the first 8 hex digits of
                // the Id in "N" format (32 digits, no hyphens).
                if (_productChoices.ContainsKey(label))
                    label = label + "  [" + candidate.Key.Id.ToString("N").Substring(0, 8) + "]";
                _productChoices[label] = candidate.Key;
                _productEditor.Items.Add(label);
            }
        }

        // The group name tells apart two same-named products sitting in different groups;
        // the short id suffix added by the caller handles the remaining exact duplicates.
        private static string CandidateLabel(CatalogProduct product, int score)
        {
            // The score is right-aligned in three characters. For example, score 87, name "Milk"
            // and group "Dairy" give " 87%  Milk  — Dairy"; with no group it is " 87%  Milk".
            if (!string.IsNullOrWhiteSpace(product.GroupName))
                return string.Format("{0,3}%  {1}  — {2}", score, product.Name, product.GroupName);
            return string.Format("{0,3}%  {1}", score, product.Name);
        }

        /// <summary>
        /// Returns null when the line is null or unmatched, or when its matched id is not in the
        /// matcher's product list. Otherwise it does a linear search of that list.
        /// </summary>
        private CatalogProduct FindMatchedProduct(ParsedLine line)
        {
            return line?.MatchedProductId == null
                ? null
                : _matcher.Products.FirstOrDefault(item => item.Id == line.MatchedProductId.Value);
        }

        /// <summary>
        /// The first matching case sets the colour, in this order: no match, suspicious package
        /// ratio, unconfirmed suspicious match, crossed out, matched. So a crossed-out line with no
        /// match is shown as not found.
        /// </summary>
        private void OnItemRowStyle(object sender, RowStyleEventArgs e)
        {
            if (e.RowHandle < 0)
                return;

            var line = _itemsView.GetRow(e.RowHandle) as ParsedLine;
            if (line == null)
                return;

            if (line.MatchedProductId == null)
            {
                e.Appearance.BackColor = LegendNotFound;
            }
            else if (PackageResolver.IsSuspiciousPackageRatio(line, FindMatchedProduct(line)))
            {
                e.Appearance.BackColor = LegendSuspiciousPackage;
            }
            else if (line.Kind == MatchKind.Suspicious && !line.Confirmed)
            {
                e.Appearance.BackColor = LegendNeedsConfirmation;
            }
            else if (line.CrossedOut)
            {
                e.Appearance.BackColor = LegendCrossedOut;
            }
            else
            {
                e.Appearance.BackColor = LegendMatched;
            }
        }

        /// <summary>
        /// _isBusy is assigned first because the availability helpers called below read it. Draft
        /// saving is allowed only when not busy and an invoice is loaded.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            _isBusy = busy;
            _selectButton.Enabled = !busy;
            UpdateRecognizeAvailability();
            _reloadCatalogButton.Enabled = !busy;
            _reloadReferencesButton.Enabled = !busy;
            _createSupplierButton.Enabled = !busy;
            _historyButton.Enabled = !busy;
            _queueButton.Enabled = !busy;
            _saveDraftButton.Enabled = !busy && _invoice != null;
            UpdateDocumentDiscountAvailability();
            UpdateCreateProductAvailability();
            // A null status keeps the current status text.
            if (status != null)
                _status.Text = status;
        }

        /// <summary>
        /// Loads an invoice into the control and resets saved state. The header editors are filled
        /// under _bindingHeader, so UpdateInvoiceHeader and TryAutoAllocateExcise return at once if
        /// they are reached during the fill.
        /// </summary>
        private void BindInvoice(ParsedInvoice invoice)
        {
            _invoice = invoice;
            _invoiceSaved = false;
            _savedDocumentId = null;
            _bindingHeader = true;
            try
            {
                _invoiceNumber.Text = invoice.InvoiceNumber ?? "";
                _invoiceDate.EditValue = invoice.InvoiceDate;
                _dueDate.EditValue = invoice.DueDate;
                _supplier.Text = invoice.Supplier ?? "";
                _currency.Text = invoice.Currency ?? "";
                _totalWithoutVat.Text = FormatAmount(invoice.TotalWithoutVat);
                _totalAmount.Text = FormatAmount(invoice.TotalWithVat);
                _vatAmount.Text = FormatAmount(invoice.VatAmount);
                _exciseAmount.Text = FormatAmount(invoice.ExciseAmount);
                // Once excise has been spread across the lines, the header amount is locked
                // against editing.
                _exciseAmount.Properties.ReadOnly = invoice.ExciseAllocated;
            }
            finally
            {
                _bindingHeader = false;
            }

            // Undo history from the previous invoice is discarded, since restoring it would bring
            // back another invoice's lines.
            ResetUndoStack();
            // The list is refilled with the invoice's own line objects while change notifications
            // are off. A single ResetBindings then follows after rematching.
            _lines.RaiseListChangedEvents = false;
            _lines.Clear();
            foreach (var line in invoice.Items)
                _lines.Add(line);
            _lines.RaiseListChangedEvents = true;

            RematchLines();
            RebuildCrossedOutNotices();

            _lines.ResetBindings();
            _itemsView.RefreshData();
            _warnings.Text = InvoiceWarningsFormatter.Build(invoice);
            UpdateSummary();
            SelectRecognizedSupplier();
            ApplyLearnedDefaults();
            _conception.SelectedIndex = -1;
            _saveDraftButton.Enabled = true;
            UpdateCreateProductAvailability();
            // Excise allocation runs last, after binding has ended and the lines have been
            // rematched, because it returns early while _bindingHeader is set.
            TryAutoAllocateExcise();
        }

        private void ResetUndoStack()
        {
            _undoStack.Clear();
            _undoButton.Enabled = false;
        }

        /// <summary>
        /// Mirrors BindInvoice with empty values and disables the buttons that need an invoice.
        /// With _invoice null, MarkInvoiceChanged and PushUndoSnapshot become no-ops until the next
        /// bind.
        /// </summary>
        private void ClearInvoice()
        {
            ResetUndoStack();
            _invoice = null;
            _bindingHeader = true;
            try
            {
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
            finally
            {
                _bindingHeader = false;
            }

            _lines.Clear();
            _warnings.Text = "";
            _summary.Text = "";
            _invoiceSaved = false;
            _savedDocumentId = null;
            _syrveSupplier.SelectedIndex = -1;
            _headerStore.SelectedIndex = -1;
            _conception.SelectedIndex = -1;
            _supplierMatchCaption.Text = "";
            _saveDraftButton.Enabled = false;
            _applyDocumentDiscountButton.Enabled = false;
            _createProductButton.Enabled = false;
            _createSelectedProductsButton.Enabled = false;
        }

        /// <summary>
        /// Writes the editor values back into the invoice, trimming the text fields. Excise text
        /// that does not parse as a decimal in the current culture, such as an empty field, becomes
        /// null.
        /// </summary>
        private void UpdateInvoiceHeader()
        {
            if (_bindingHeader || _invoice == null)
                return;

            _invoice.InvoiceNumber = _invoiceNumber.Text.Trim();
            _invoice.Supplier = _supplier.Text.Trim();
            _invoice.Currency = _currency.Text.Trim();
            _invoice.InvoiceDate = _invoiceDate.EditValue as DateTime?;
            _invoice.DueDate = _dueDate.EditValue as DateTime?;
            decimal excise;
            _invoice.ExciseAmount = decimal.TryParse(_exciseAmount.Text, out excise) ? (decimal?)excise : null;
            MarkInvoiceChanged();
        }

        /// <summary>Allocates the header excise total across the invoice lines at the 0.05 rate,
        /// once per invoice (guarded by <c>ExciseAllocated</c>).</summary>
        private void TryAutoAllocateExcise()
        {
            // Runs at most once per invoice, and only for a positive excise amount; a zero or
            // missing amount does nothing.
            if (_bindingHeader || _invoice == null || _invoice.ExciseAllocated ||
                !_invoice.ExciseAmount.HasValue || _invoice.ExciseAmount.Value <= 0m)
            {
                return;
            }

            // After an Ambiguous or NotFound outcome, ExciseAllocated stays false, so a later call
            // can try again.
            var result = ExciseAllocator.Allocate(_invoice, 0.05m);
            switch (result.Outcome)
            {
                case ExciseAllocationOutcome.Applied:
                    _invoice.ExciseAllocated = true;
                    _exciseAmount.Properties.ReadOnly = true;
                    _itemsView.RefreshData();
                    UpdateSummary();
                    MarkInvoiceChanged();
                    var names = string.Join(", ", result.Lines.Select(line => line.Name));
                    // When the allocator had to use a tie-breaker, a low-confidence message is
                    // shown, listing the lines that received excise.
                    _status.Text = Strings.Format(result.UsedTieBreaker ? "Excise_AppliedLowConfidence" : "Excise_Applied", names);
                    break;
                case ExciseAllocationOutcome.Ambiguous:
                    _status.Text = Strings.Get("Excise_Ambiguous");
                    break;
                case ExciseAllocationOutcome.NotFound:
                    _status.Text = Strings.Get("Excise_NotFound");
                    break;
            }
        }

        /// <summary>
        /// Dispatches a cell edit by column. Product and package columns resolve the chosen label.
        /// Name and code edits drop the earlier match and rematch the line. Store edits resolve the
        /// store. The code then recalculates amounts, copies the value into the rest of the
        /// selection and refreshes totals.
        /// </summary>
        private void OnItemValueChanged(object sender, CellValueChangedEventArgs e)
        {
            if (!(_itemsView.GetRow(e.RowHandle) is ParsedLine line))
                return;

            if (e.Column.FieldName == nameof(ParsedLine.MatchedProductName))
            {
                ResolveProductChoice(line);
            }
            else if (e.Column.FieldName == nameof(ParsedLine.Name) || e.Column.FieldName == nameof(ParsedLine.SupplierCode))
            {
                // The name was edited after a match was chosen; that earlier choice no longer
                // describes the same item and must not prevent a fresh, correctly-ranked match.
                // An edited supplier code changes which catalogue item the line resolves to.
                line.ManuallySelected = false;
                line.LearnedMatch = false;
                // Rematching uses the current supplier's preferred products. Packages are resolved
                // for this line only, and both out results are discarded.
                _matcher.Match(line, GetPreferredProductIdsForCurrentSupplier());
                ResolvePackagesForLines(new[] { line }, false, out _, out _);
            }
            else if (e.Column.FieldName == nameof(ParsedLine.StoreName))
            {
                _references.ResolveLineStore(line);
            }
            else if (e.Column.FieldName == nameof(ParsedLine.PackageContainerLabel))
            {
                ResolvePackageChoice(line);
            }

            // Quantity / Unit edits mean the package is set by hand — stop auto-overwriting
            // them on later match changes.
            if (e.Column.FieldName == nameof(ParsedLine.Quantity) || e.Column.FieldName == nameof(ParsedLine.Unit))
                line.PackageManuallyEdited = true;

            // Ticking the batch flag only updates product-creation availability. The return skips
            // recalculation, and the invoice is not marked changed.
            if (e.Column.FieldName == nameof(ParsedLine.SelectedForBatch))
            {
                UpdateCreateProductAvailability();
                return;
            }
            if (e.Column.FieldName == nameof(ParsedLine.CrossedOut))
                // Toggling the crossed-out flag changes the crossed-out notices.
                RebuildCrossedOutNotices();

            // Only the edited line is recalculated here; FillSelectionWithEditedValue recalculates
            // each other row it writes to.
            LineAmountCalculator.Recalculate(line, e.Column.FieldName);
            FillSelectionWithEditedValue(e.Column, line, e.Value);
            _itemsView.RefreshData();
            UpdateSummary();
            MarkInvoiceChanged();
        }

        /// <summary>
        /// Copies an edited Unit or numeric value into other selected cells of the same column. A
        /// numeric value is copied only when it is a decimal, so a cleared cell is not copied.
        /// Example: Quantity is selected on three rows and 5 is typed into one; the other two get 5
        /// and are marked as edited by hand.
        /// </summary>
        private void FillSelectionWithEditedValue(GridColumn column, ParsedLine editedLine, object value)
        {
            var numericFill = FillableNumericColumns.Contains(column.FieldName);
            var unitFill = column.FieldName == nameof(ParsedLine.Unit);
            if (!numericFill && !unitFill)
                return;
            if (numericFill && !(value is decimal))
                return;

            var selectedCells = _itemsView.GetSelectedCells();
            if (selectedCells.Length <= 1)
                return;

            var otherRows = selectedCells
                .Where(cell => ReferenceEquals(cell.Column, column) && cell.RowHandle >= 0)
                .Select(cell => _itemsView.GetRow(cell.RowHandle) as ParsedLine)
                .Where(otherLine => otherLine != null && !ReferenceEquals(otherLine, editedLine))
                .Distinct()
                .ToList();
            if (otherRows.Count == 0)
                return;

            if (unitFill)
            {
                // If the unit value is not a string, the edited line's current Unit is copied
                // instead.
                var unit = value as string ?? editedLine.Unit;
                foreach (var otherLine in otherRows)
                {
                    otherLine.Unit = unit;
                    otherLine.PackageManuallyEdited = true;
                }

                return;
            }

            var numericValue = (decimal)value;
            foreach (var otherLine in otherRows)
            {
                switch (column.FieldName)
                {
                    case nameof(ParsedLine.Quantity):
                        otherLine.Quantity = numericValue;
                        otherLine.PackageManuallyEdited = true;
                        break;
                    case nameof(ParsedLine.UnitPriceWithoutVat):
                        otherLine.UnitPriceWithoutVat = numericValue;
                        break;
                    case nameof(ParsedLine.UnitPriceWithVat):
                        otherLine.UnitPriceWithVat = numericValue;
                        break;
                    case nameof(ParsedLine.VatRate):
                        otherLine.VatRate = numericValue;
                        break;
                }

                LineAmountCalculator.Recalculate(otherLine, column.FieldName);
            }
        }

        /// <summary>
        /// Does nothing without an invoice, which keeps Save disabled after ClearInvoice.
        /// </summary>
        private void MarkInvoiceChanged()
        {
            if (_invoice == null)
                return;

            _invoiceSaved = false;
            _saveDraftButton.Enabled = true;
            UpdateCreateProductAvailability();
        }

        /// <summary>
        /// Records that the user chose the preview state. A collapsed Panel2 means the preview is
        /// hidden, and the button text then offers to show it.
        /// </summary>
        private void TogglePreviewPanel()
        {
            if (_bodySplit == null)
                return;

            _previewChosenByUser = true;
            _bodySplit.Panel2Collapsed = !_bodySplit.Panel2Collapsed;
            _togglePreviewButton.Text = Strings.Get(_bodySplit.Panel2Collapsed ? "Import_ShowPreviewButton" : "Import_HidePreviewButton");
        }


        private void ConfirmMatches(IEnumerable<ParsedLine> lines)
        {
            // A null argument is treated as no lines. Only matched, unconfirmed lines are targets,
            // so no snapshot is pushed when nothing would change.
            var targets = (lines ?? Enumerable.Empty<ParsedLine>()).Where(line => line.MatchedProductId.HasValue && !line.Confirmed).ToList();
            if (targets.Count == 0)
            {
                _status.Text = Strings.Get("Match_NoneUnconfirmed");
                return;
            }

            PushUndoSnapshot();
            foreach (var line in targets)
                line.Confirmed = true;
            _itemsView.RefreshData();
            UpdateSummary();
            MarkInvoiceChanged();
            _status.Text = Strings.Format("Match_ConfirmedCount", targets.Count);
        }

        /// <summary>
        /// A snapshot is a JSON copy of the whole line list, so later edits to the live objects do
        /// not alter it. When a push makes the count exceed UndoDepth, the oldest entry at index 0
        /// is dropped.
        /// </summary>
        private void PushUndoSnapshot()
        {
            // No snapshots while restoring, without an invoice, or while busy.
            if (_restoringUndo || _invoice == null || _isBusy)
                return;
            _undoStack.Add(JsonConvert.SerializeObject(_lines.ToList()));
            if (_undoStack.Count > UndoDepth)
                _undoStack.RemoveAt(0);
            _undoButton.Enabled = true;
        }

        private void Undo()
        {
            if (_undoStack.Count == 0)
                return;
            // Pops the newest snapshot. Undo pushes nothing of its own, so an undo cannot itself
            // be undone.
            var snapshot = _undoStack[_undoStack.Count - 1];
            _undoStack.RemoveAt(_undoStack.Count - 1);
            // Restored lines are new objects, which is why invoice.Items is reassigned below: it
            // keeps the invoice pointing at what the grid shows. A null deserialization result
            // gives an empty list.
            var restored = JsonConvert.DeserializeObject<List<ParsedLine>>(snapshot) ?? new List<ParsedLine>();
            _restoringUndo = true;
            try
            {
                _lines.RaiseListChangedEvents = false;
                _lines.Clear();
                foreach (var line in restored)
                    _lines.Add(line);
                _lines.RaiseListChangedEvents = true;
                if (_invoice != null)
                    _invoice.Items = _lines.ToList();
            }
            finally
            {
                _restoringUndo = false;
            }

            _lines.ResetBindings();
            _itemsView.RefreshData();
            RebuildPackageNotices();
            UpdateSummary();
            MarkInvoiceChanged();
            // The button stays enabled only while earlier snapshots remain.
            _undoButton.Enabled = _undoStack.Count > 0;
            _status.Text = Strings.Get("Undo_Done");
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+Z undoes a grid change only when no cell editor is open; while one is open, the
            // key goes to the base handling. Returning true marks the key as handled.
            if (keyData == (Keys.Z | Keys.Control) && !_itemsView.IsEditing)
            {
                Undo();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }


        private void ApplyUnitToLines(IEnumerable<ParsedLine> lines)
        {
            // A null argument is treated as no lines. The unit's NameLocal is written, and each
            // line is marked as edited by hand.
            var targets = (lines ?? Enumerable.Empty<ParsedLine>()).ToList();
            if (targets.Count == 0)
            {
                _status.Text = Strings.Get("Unit_NoLines");
                return;
            }

            var unit = GetSelectedReference<MeasureUnit>(_unitPicker);
            if (unit == null)
            {
                _status.Text = Strings.Get("Unit_SelectFirst");
                return;
            }

            PushUndoSnapshot();
            foreach (var line in targets)
            {
                line.Unit = unit.NameLocal;
                line.PackageManuallyEdited = true;
            }

            _itemsView.RefreshData();
            MarkInvoiceChanged();
            _status.Text = Strings.Format("Unit_AppliedToLines", unit.NameLocal, targets.Count);
        }

        /// <summary>Resolves the document total before saving. Returns <c>false</c> to abort
        /// the save.</summary>
        private bool ResolveDocumentTotalBeforeSave()
            => _discountController.ResolveDocumentTotalBeforeSave(_invoice);

        /// <summary>Applies the supplier's document-level discount to the invoice.</summary>
        private bool ApplyDocumentDiscount(bool confirmedForSave)
            => _discountController.ApplyDocumentDiscount(_invoice, confirmedForSave);

        // IDiscountPromptView — MessageBox-based prompts and status updates.
        void IDiscountPromptView.SetStatus(string text)
        {
            _status.Text = text;
        }

        bool IDiscountPromptView.Confirm(string message, string title)
        {
            // Any result other than Yes counts as declined. The box is owned by this control.
            return MessageBox.Show(this,
                message,
                title,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.Yes;
        }

        void IDiscountPromptView.ShowWarning(string message, string title)
        {
            // Warnings and information messages use OK-only boxes that return nothing to the
            // controller.
            MessageBox.Show(this,
                message,
                title,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        void IDiscountPromptView.ShowInfo(string message, string title)
        {
            MessageBox.Show(this,
                message,
                title,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }
}
