/*
 * Builds the invoice import screen and drives what it shows: the file toolbar, header data, line
 * grid with preview, and a footer with totals and the send step. BuildScreen puts these sections
 * in a scrolling panel. Size changes and error-offer changes then adjust compact mode and the
 * minimum scroll size. UpdateSummary recomputes totals from _lines and _invoice, refreshes the
 * discount button and then the step states, so most edits end by calling it. The
 * IDiscountPromptView members let the discount controller show prompts, refresh the grid and push
 * undo snapshots through this control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using Resto.Data;
using InvoiceAI.Application.Importing;
using InvoiceAI.Application.ProblemReports;
using InvoiceAI.Domain;
using InvoiceAI.Localization;
using InvoiceAI.Presentation.Shared;

namespace InvoiceAI.Presentation.Import
{
    public sealed partial class InvoiceImportControl : UserControl, IDiscountPromptView
    {
        /// <summary>
        /// Takes the undo snapshot before changing anything, so the whole batch comes back with one
        /// undo. Each line gets the unit's NameLocal and is flagged PackageManuallyEdited. An empty
        /// list still records a snapshot, marks the invoice changed and reports a count of 0.
        /// </summary>
        private void ApplyUnitToLines(IReadOnlyList<ParsedLine> lines, MeasureUnit unit)
        {
            PushUndoSnapshot();
            foreach (var line in lines)
            {
                line.Unit = unit.NameLocal;
                line.PackageManuallyEdited = true;
            }
            _itemsView.RefreshData();
            MarkInvoiceChanged();
            _status.Text = Strings.Format("Unit_AppliedToLines", unit.NameLocal, lines.Count);
        }

        /// <summary>
        /// Ctrl+Z is taken over only while the grid is not in edit mode, so a cell editor keeps its
        /// own undo. Returning true consumes the key so it is not processed again.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Z | Keys.Control) && !_itemsView.IsEditing)
            {
                Undo();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        /// <summary>
        /// Both discount helpers pass the current _invoice to the controller and return its bool
        /// unchanged.
        /// </summary>
        private bool ResolveDocumentTotalBeforeSave() => _discountController.ResolveDocumentTotalBeforeSave(_invoice);

        private bool ApplyDocumentDiscount(bool confirmedForSave) => _discountController.ApplyDocumentDiscount(_invoice, confirmedForSave);
        /// <summary>
        /// The controller reports progress through these members. Confirm is true only when the
        /// user answers Yes, and every dialog is owned by this control.
        /// </summary>
        void IDiscountPromptView.SetStatus(string text) => _status.Text = text;
        bool IDiscountPromptView.Confirm(string message, string title) => MessageBox.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        void IDiscountPromptView.ShowWarning(string message, string title) => MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        void IDiscountPromptView.ShowInfo(string message, string title) => MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        /// <summary>
        /// Refreshing the grid alone would leave the footer totals stale, so the summary is
        /// recomputed too.
        /// </summary>
        void IDiscountPromptView.RefreshItems() { _itemsView.RefreshData(); UpdateSummary(); }
        void IDiscountPromptView.MarkChanged() => MarkInvoiceChanged();
        void IDiscountPromptView.PushUndoSnapshot() => PushUndoSnapshot();
        /// <summary>
        /// Each of net, VAT and gross sums only lines that have that value, so missing amounts are
        /// skipped rather than counted as zero. The difference compares the gross line sum with the
        /// document's TotalWithVat and is null when there is no invoice or no document total.
        /// </summary>
        private void UpdateSummary()
        {
            var net = _lines.Where(line => line.TotalWithoutVat.HasValue).Sum(line => line.TotalWithoutVat.GetValueOrDefault());
            var vat = _lines.Where(line => line.VatAmount.HasValue).Sum(line => line.VatAmount.GetValueOrDefault());
            var gross = _lines.Where(line => line.TotalWithVat.HasValue).Sum(line => line.TotalWithVat.GetValueOrDefault());
            decimal? difference = _invoice?.TotalWithVat.HasValue == true
                ? gross - _invoice.TotalWithVat.Value : (decimal?)null;
            var totalViolation = InvoiceTotalReconciler.Inspect(_invoice);
            // Only differences above 0.01 in absolute value are shown. Lines totalling 100.00
            // against a document of 99.50 give +0.50 and the over-document text with "0.50". A
            // difference of -0.50 gives the under-document text, also with "0.50". A difference of
            // exactly 0.01 shows nothing.
            var mismatch = difference.HasValue && Math.Abs(difference.Value) > 0.01m
                ? difference.Value > 0 ? Strings.Format("Summary_OverDocument", difference.Value.ToString("N2"))
                : Strings.Format("Summary_UnderDocument", Math.Abs(difference.Value).ToString("N2")) : "";
            // The hint is added when any line's VAT breakdown was derived rather than read.
            _summary.Text = Strings.Format("Summary_Line", _lines.Count, net.ToString("N2"), vat.ToString("N2"), gross.ToString("N2")) + mismatch +
                (_lines.Any(line => line.VatBreakdownDerived) ? Strings.Get("Summary_VatDerivedHint") : "");
            // The button is visible whenever the reconciler allows distributing a discount, but
            // enabled only while the control is also not busy.
            _applyDocumentDiscountButton.Enabled = !_isBusy && totalViolation.CanDistributeDiscount;
            _applyDocumentDiscountButton.Visible = totalViolation.CanDistributeDiscount;
            UpdateStepStates();
        }
        /// <summary>
        /// Applies the same button rule as UpdateSummary without rebuilding the summary text or the
        /// step states.
        /// </summary>
        private void UpdateDocumentDiscountAvailability()
        {
            var violation = InvoiceTotalReconciler.Inspect(_invoice);
            _applyDocumentDiscountButton.Enabled = !_isBusy && violation.CanDistributeDiscount;
            _applyDocumentDiscountButton.Visible = violation.CanDistributeDiscount;
        }
        /// <summary>
        /// The old image is disposed before being replaced so its bitmap resources are released.
        /// The hint and hidden PDF button are the default state. With no document bytes the method
        /// stops there and the hint text is left unchanged.
        /// </summary>
        private void LoadPreview()
        {
            _preview.Image?.Dispose();
            _preview.Image = null;
            _previewHint.Visible = true;
            _openPdfButton.Enabled = false;
            _openPdfButton.Visible = false;
            if (_selectedDocument == null || _selectedDocument.Length == 0) return;
            // PDFs are not rendered here. The hint changes and the open button appears instead.
            if (string.Equals(_selectedMimeType, "application/pdf", StringComparison.OrdinalIgnoreCase))
            {
                _previewHint.Text = Strings.Get("Preview_PdfReady");
                _openPdfButton.Enabled = true;
                _openPdfButton.Visible = true;
                return;
            }
            try
            {
                // Any other type is decoded as an image and copied into a new Bitmap. The copy
                // does not depend on the stream, which GDI+ needs open for an image loaded from
                // it, so both can be disposed at once.
                using (var stream = new MemoryStream(_selectedDocument))
                using (var image = Image.FromStream(stream))
                    _preview.Image = new Bitmap(image);
                _previewHint.Visible = false;
            }
            catch
            {
                // If decoding fails, the hint stays visible with the unavailable text.
                _previewHint.Text = Strings.Get("Preview_Unavailable");
            }
        }
        private void OpenCurrentPdf()
        {
            // Any failure to open the PDF shows a warning and is not rethrown.
            try { DocumentPreviewLauncher.OpenPdf(_selectedDocument, _selectedFileName); }
            catch (Exception) { MessageBox.Show(this, Strings.Get("History_PdfOpenFailed"), "Invoice AI", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        /// <summary>
        /// A null amount renders as an empty string. Otherwise it uses N2 with the current culture.
        /// </summary>
        private static string FormatAmount(decimal? amount) => amount.HasValue ? amount.Value.ToString("N2") : "";
        /// <summary>
        /// The type is chosen only by the lower-cased extension. Unknown extensions return null,
        /// which LoadPreview treats as not a PDF and tries to decode as an image.
        /// </summary>
        private static string GuessMimeType(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".pdf": return "application/pdf";
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".webp": return "image/webp";
                default: return null;
            }
        }
        protected override void Dispose(bool disposing)
        {
            // The preview image is a Bitmap copy this control created, so it is disposed here
            // along with the base cleanup.
            if (disposing) _preview?.Image?.Dispose();
            base.Dispose(disposing);
        }
        /// <summary>
        /// Docking is laid out from the last added control backwards. The toolbar is added last, so
        /// it takes the very top, with the data step below it. The footer takes the bottom, and the
        /// body, added first, fills what remains. The content sits in an auto-scrolling panel whose
        /// minimum size brings up scrollbars instead of squeezing the layout.
        /// </summary>
        private Control BuildScreen()
        {
            var content = new Panel { Dock = DockStyle.Fill };
            content.Controls.Add(BuildBody());
            content.Controls.Add(BuildFooter());
            content.Controls.Add(BuildDataStep());
            content.Controls.Add(BuildToolbar());
            _screenScroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(4) };
            _screenScroller.Controls.Add(content);
            _errorOffer.OfferingChanged += UpdateScreenMinimum;
            UpdateScreenMinimum(); UpdateCompactLayout(); UpdateStepStates();
            return _screenScroller;
        }
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            UpdateCompactLayout();
        }
        private void UpdateStepStates()
        {
            // Frames may not exist yet during construction, so nothing is updated then.
            if (_frames.Count == 0) return;
            // Four flags feed the progress states: data present (an invoice or any line), header
            // complete, lines ready, and saved. A missing supplier is passed as Guid.Empty. Step
            // frames are numbered from 1, so step 1 reads states[0].
            var states = ImportProgress.Of(_invoice != null || _lines.Count > 0, InvoiceSendReadiness.HeaderIsComplete(_invoiceNumber.Text, _invoiceDate.DateTime, GetSelectedReference<SyrveSupplier>(_syrveSupplier)?.Id ?? Guid.Empty, _singleStore.Checked, GetSelectedReference<SyrveStore>(_headerStore)?.Id), InvoiceSendReadiness.LinesAreReady(_lines), _invoiceSaved);
            foreach (var frame in _frames.Where(item => item.Kind == FrameKind.Step)) frame.State = states[frame.Step - 1];
        }
        private void UpdateCompactLayout()
        {
            // Returns until BuildScreen has created the scroller. Compact mode follows this
            // control's Height, not the scroller's.
            if (_screenScroller == null) return;
            var compact = Height < CompactBelowHeight;
            foreach (var frame in _frames) frame.Compact = compact;
            _warnings.Height = compact ? CompactWarningsHeight : WarningsHeight;
        }
        private void UpdateScreenMinimum()
        {
            // While the error offer is showing, the minimum height grows by that offer's extra
            // row, so the footer scrolls instead of overlapping.
            var extra = _errorOffer.IsOffering ? 34 + 4 : 0;
            _screenScroller.AutoScrollMinSize = new Size(MinimumContentWidth, MinimumContentHeight + extra);
        }

        /// <summary>
        /// Builds step 1. The action buttons sit in an auto-sized column and the file path
        /// stretches in the 100% column. The history, queue, help and more cluster on the right is
        /// auto-sized. Tooltips are applied first.
        /// </summary>
        private Control BuildToolbar()
        {
            ApplyTooltips();
            // Shows the prompt whenever the path is empty.
            _filePath.Properties.NullValuePrompt = Strings.Get("Import_NoFileSelected");
            _filePath.Properties.NullValuePromptShowForEmptyValue = true;
            _filePath.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _filePath.Margin = new Padding(6, 3, 10, 3);
            var actionsAndFile = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            actionsAndFile.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            actionsAndFile.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actionsAndFile.Controls.Add(Row(Primary(_selectButton), Primary(_recognizeButton)), 0, 0);
            actionsAndFile.Controls.Add(_filePath, 1, 0);
            var load = Step(actionsAndFile, 1, "Import_StepFile");
            load.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            load.Margin = Padding.Empty;
            var export = Cluster(null, Plain(_historyButton), Plain(_queueButton), Plain(_helpButton), Plain(CreateMoreButton()));
            export.Dock = DockStyle.Fill;
            export.Margin = new Padding(6, 0, 0, 0);
            return new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 100),
                    new ColumnStyle(SizeType.AutoSize)
                },
                Controls =
                {
                    { load, 0, 0 },
                    { export, 1, 0 }
                }
            };
        }
        /// <summary>
        /// Builds step 2: the document fields row, a one-pixel divider, then the Syrve row, stacked
        /// in that order.
        /// </summary>
        private Control BuildDataStep()
        {
            var panel = new StackPanel();
            panel.Controls.Add(BuildDocumentRow());
            panel.Controls.Add(new Panel { Height = 1, BackColor = Divider, Margin = new Padding(0, 3, 0, 5) });
            panel.Controls.Add(BuildSyrveRow());
            var data = Step(panel, 2, "Import_StepData");
            data.Dock = DockStyle.Top;
            return data;
        }
        private Control BuildDocumentRow() => HeaderFlow(
            GroupCaption(Strings.Get("Import_GroupDocument")),
            FieldPair(Strings.Get("Import_InvoiceNumberLabel"), _invoiceNumber),
            FieldPair(Strings.Get("Common_DateLabel"), _invoiceDate), FieldPair(Strings.Get("Import_DueDateLabel"), _dueDate),
            FieldPair(Strings.Get("Import_SupplierLabel"), _supplier),
            FieldPair(Strings.Get("Import_CurrencyLabel"), _currency), FieldPair(Strings.Get("Import_WithoutVatLabel"), _totalWithoutVat),
            FieldPair(Strings.Get("Import_VatLabel"), _vatAmount), FieldPair(Strings.Get("Import_WithVatLabel"), _totalAmount), FieldPair(Strings.Get("Import_ExciseLabel"), _exciseAmount));
        private Control BuildSyrveRow()
        {
            // The checkbox is sized to its text before it is placed in the flow row.
            SizeToText(_singleStore);
            return HeaderFlow(GroupCaption(Strings.Get("Import_GroupSyrve")),
                FieldPair(Strings.Get("Import_SyrveSupplierLabel"), _syrveSupplier), Row(Plain(_createSupplierButton)), _supplierMatchCaption,
                Row(_singleStore), FieldPair(Strings.Get("Import_StoreLabel"), _headerStore), Row(Plain(_applyStoreButton)), FieldPair(Strings.Get("Import_ConceptionLabel"), _conception));
        }
        /// <summary>
        /// The left panel holds step 3. The grid is added first so it fills the space left after
        /// the warnings, legend and grid toolbar dock around it. The right panel holds the preview.
        /// Resizing switches the preview automatically only until the user has chosen it.
        /// </summary>
        private Control BuildBody()
        {
            _bodySplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
            var split = _bodySplit;
            split.Resize += (sender, args) =>
            {
                if (!_previewChosenByUser) ApplyAutomaticPreview(split);
            };
            _warnings.Dock = DockStyle.Bottom;
            _warnings.Height = WarningsHeight;
            _itemsGrid.Dock = DockStyle.Fill;
            var lineTable = new Panel { Dock = DockStyle.Fill };
            lineTable.Controls.Add(_itemsGrid); lineTable.Controls.Add(_warnings); lineTable.Controls.Add(BuildLegend()); lineTable.Controls.Add(BuildGridToolbar());
            var lines = Step(lineTable, 3, "Import_StepLines");
            lines.Dock = DockStyle.Fill;
            split.Panel1.Controls.Add(lines);
            var previewArea = new Panel { Dock = DockStyle.Fill };
            previewArea.Controls.Add(_previewHint);
            previewArea.Controls.Add(_preview);
            split.Panel2.Controls.Add(previewArea);
            return split;
        }
        /// <summary>
        /// Below 600 pixels of width nothing changes. Otherwise the preview should show at
        /// PreviewMinimumScreenWidth or more.
        /// </summary>
        private void ApplyAutomaticPreview(SplitContainer split)
        {
            if (split.Width < 600) return;
            var show = split.Width >= PreviewMinimumScreenWidth;
            // Returns when the collapse state already matches, so the splitter is only moved on a
            // real change.
            if (split.Panel2Collapsed != show) return;
            split.Panel2Collapsed = !show;
            // The lines side gets 64% of the width, for example 640 of 1000 pixels.
            if (show) split.SplitterDistance = split.Width * 64 / 100;
            _togglePreviewButton.Text = Strings.Get(show ? "Import_HidePreviewButton" : "Import_ShowPreviewButton");
        }
        /// <summary>
        /// Line-wide actions, actions on selected lines, and a tools button are grouped as separate
        /// clusters.
        /// </summary>
        private Control BuildGridToolbar() => new WrapPanel { Padding = new Padding(0, 0, 0, 2), Controls =
            { Cluster(Strings.Get("Import_ClusterLines"), Plain(_confirmMatchesButton), Plain(_addLineButton), Plain(_undoButton)),
              Cluster(Strings.Get("Import_ClusterSelected"), Plain(_searchProductButton), Plain(_createProductButton),
                  Plain(_deleteLinesButton)),
              Cluster(null,
                  Plain(CreateToolsButton()))
            }};
        /// <summary>
        /// One entry per row highlight state used in the grid.
        /// </summary>
        private Control BuildLegend() => new WrapPanel
        {
            Padding = new Padding(0, 0, 0, 4),
            Controls =
            {
                new LabelControl { Text = Strings.Get("Import_LegendTitle"), Margin = new Padding(0, 2, 8, 0) },
                LegendItem(LegendMatched, Strings.Get("Import_LegendMatched")),
                LegendItem(LegendNotFound, Strings.Get("Import_LegendNotFound")),
                LegendItem(LegendNeedsConfirmation, Strings.Get("Import_LegendNeedsConfirmation")),
                LegendItem(LegendSuspiciousPackage, Strings.Get("Import_LegendSuspiciousPackage")),
                LegendItem(LegendCrossedOut, Strings.Get("Import_LegendCrossedOut"))
            }
        };

        /// <summary>
        /// The footer has three auto-sized rows: the error offer, status and summary halves, and
        /// diagnostics. In the diagnostics row, the indicators fill the space and the step 4 send
        /// frame stays auto-sized on the right.
        /// </summary>
        private Control BuildFooter()
        {
            // No wrapping plus ellipsis trimming keeps long status or summary text from growing
            // the row.
            _status.Dock = DockStyle.Fill;
            _status.AutoSizeMode = LabelAutoSizeMode.None;
            _status.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            _status.Appearance.TextOptions.Trimming = Trimming.EllipsisWord;
            _summary.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            _summary.Appearance.TextOptions.Trimming = Trimming.EllipsisWord;
            _ocrBudgetIndicator.AutoSize = false; _ocrBudgetIndicator.AutoSizeMode = LabelAutoSizeMode.None;
            _ocrBudgetIndicator.Dock = DockStyle.Fill; _ocrBudgetIndicator.Margin = new Padding(0);
            _ocrBudgetIndicator.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            _updateNotice.AutoSize = false; _updateNotice.AutoSizeMode = LabelAutoSizeMode.None;
            _updateNotice.Dock = DockStyle.Fill; _updateNotice.Margin = new Padding(0);
            _updateNotice.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            var footerRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Height = StatusRowHeight, Margin = new Padding(0, 4, 0, 0) };
            footerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            footerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            footerRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            footerRow.Controls.Add(_status, 0, 0); footerRow.Controls.Add(_summary, 1, 0);
            SizeToText(_postImmediately);
            var indicators = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Height = StatusRowHeight };
            indicators.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            indicators.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            indicators.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            indicators.Controls.Add(_ocrBudgetIndicator, 0, 0);
            indicators.Controls.Add(_updateNotice, 0, 1);
            // Step 4 holds the discount button, the post-immediately option and the save-draft
            // button.
            var upload = Step(Row(Plain(_applyDocumentDiscountButton), _postImmediately, Primary(_saveDraftButton)), 4, "Import_StepSend");
            upload.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            upload.Margin = Padding.Empty;
            var diagnostics = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, AutoSize = true, Margin = Padding.Empty
            };
            diagnostics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            diagnostics.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            diagnostics.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            diagnostics.Controls.Add(indicators, 0, 0);
            diagnostics.Controls.Add(upload, 1, 0);
            _errorOffer.Dock = DockStyle.Fill; _errorOffer.Margin = new Padding(0, 4, 0, 0);
            return new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                ColumnCount = 1,
                RowCount = 3,
                AutoSize = true,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100) },
                RowStyles = { new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize) },
                Controls = { { _errorOffer, 0, 0 }, { footerRow, 0, 1 }, { diagnostics, 0, 2 } }
            };
        }

        /// <summary>
        /// The menu items mirror the enabled and visible state of the matching buttons. This state
        /// is re-read each time the menu opens and is also passed to ShowMoreMenu. The returned
        /// button is the _moreButton field, which gets the click handler here.
        /// </summary>
        private SimpleButton CreateMoreButton()
        {
            var menu = _moreMenu = new ContextMenuStrip();
            var clear = new ToolStripMenuItem(Strings.Get("Import_ClearCurrentButton"))
            {
                ToolTipText = Strings.Get("Tip_ClearCurrent")
            };
            clear.Click += (s, e) => ClearCurrentInvoice();
            var openPdf = new ToolStripMenuItem(Strings.Get("History_OpenPdf")) { ToolTipText = Strings.Get("Tip_OpenPdf") };
            openPdf.Click += (s, e) => OpenCurrentPdf();
            var reload = new ToolStripMenuItem(Strings.Get("Import_ReloadCatalogButton"))
            {
                ToolTipText = Strings.Get("Tip_ReloadReferences")
            };
            reload.Click += (s, e) => LoadCatalog();
            var reportProblem = new ToolStripMenuItem(Strings.Get("Report_MenuItem"))
            {
                ToolTipText = Strings.Get("Tip_ReportProblem")
            };
            // Problem reports from this menu use the Button origin with empty extra text.
            reportProblem.Click += (s, e) => OpenProblemReport(ProblemReportOrigin.Button, "");
            menu.Items.AddRange(new ToolStripItem[] { clear, openPdf, reload, new ToolStripSeparator(), reportProblem });
            Action refresh = () => { clear.Enabled = _clearCurrentButton.Enabled; openPdf.Visible = _openPdfButton.Visible; openPdf.Enabled = _openPdfButton.Enabled; reload.Enabled = _reloadCatalogButton.Enabled; };
            menu.Opening += (s, e) => refresh();
            _moreButton.Click += (s, e) => ShowMoreMenu(menu, refresh);
            return _moreButton;
        }
    }
}
