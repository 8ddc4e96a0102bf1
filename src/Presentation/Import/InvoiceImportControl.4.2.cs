/*
 * Builds the invoice import screen in code and keeps its footer summary, document preview and
 * document-discount button in step with the loaded invoice. BuildScreen assembles the toolbar, two
 * header groups, the line grid with a collapsible preview, and the footer. It relies on WinForms
 * docking, which lays out the last-added control first, so the order of each Controls.Add call
 * decides what ends up on top. UpdateSummary and the IDiscountPromptView members share _lines,
 * _invoice and _isBusy. LoadPreview owns the Bitmap shown in _preview, and Dispose releases it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using InvoiceAI.Application.Importing;
using InvoiceAI.Localization;
using InvoiceAI.Presentation.Shared;

namespace InvoiceAI.Presentation.Import;

public sealed partial class InvoiceImportControl : UserControl, IDiscountPromptView
{
    /// <summary>
    /// Recomputes the footer text from the current lines and sets whether the document discount can
    /// be distributed. Lines with a null amount are left out of each sum, so an empty line list
    /// gives zero sums rather than failing.
    /// </summary>
    private void UpdateSummary()
    {
        var sumWithout = _lines.Where(line => line.TotalWithoutVat.HasValue).Sum(line => line.TotalWithoutVat!.Value);
        var sumVat = _lines.Where(line => line.VatAmount.HasValue).Sum(line => line.VatAmount!.Value);
        var sumWith = _lines.Where(line => line.TotalWithVat.HasValue).Sum(line => line.TotalWithVat!.Value);
        // The gap between the lines' gross total and the document's own gross total. It stays null
        // when no invoice or no document total exists, and then no mismatch text is shown.
        var documentDelta = _invoice?.TotalWithVat is null ? null : (decimal?)(sumWith - _invoice.TotalWithVat.Value);
        // The reconciler result is used only to enable the discount button; the mismatch text
        // below is based on documentDelta alone.
        var mismatch = InvoiceTotalReconciler.Inspect(_invoice);
        // Gaps of one cent or less are treated as rounding. For example, lines summing to 1000.50
        // against a document total of 1000.00 give a delta of 0.50, which shows the over-document
        // text with "0.50". A delta of -0.30 shows the under-document text with "0.30". A delta of
        // 0.005 shows nothing.
        var mismatchText = documentDelta is { } delta && Math.Abs(delta) > 0.01m
            ? delta > 0m
                ? Strings.Format("Summary_OverDocument", delta.ToString("N2"))
                : Strings.Format("Summary_UnderDocument", Math.Abs(delta).ToString("N2"))
            : "";
        // The hint is appended when any line has a derived VAT breakdown, whichever line it is.
        _summary.Text = Strings.Format("Summary_Line", _lines.Count, sumWithout.ToString("N2"), sumVat.ToString("N2"), sumWith.ToString("N2"))
            + mismatchText
            + (_lines.Any(line => line.VatBreakdownDerived) ? Strings.Get("Summary_VatDerivedHint") : "");
        // While a busy operation runs, the button stays disabled whatever the reconciler reports.
        _applyDocumentDiscountButton.Enabled = !_isBusy && mismatch.CanDistributeDiscount;
    }

    // Кнопка распределения скидки документа доступна, только когда расхождение итогов это позволяет.
    private void UpdateDocumentDiscountAvailability()
    {
        // Uses the same rule as the last line of UpdateSummary, for callers that change busy state
        // or the invoice without the lines changing.
        _applyDocumentDiscountButton.Enabled = !_isBusy && InvoiceTotalReconciler.Inspect(_invoice).CanDistributeDiscount;
    }

    void IDiscountPromptView.RefreshItems()
    {
        // The grid is refreshed before the summary so that the footer totals and the discount
        // button reflect the lines just changed by the discount prompt.
        _itemsView.RefreshData();
        UpdateSummary();
    }

    void IDiscountPromptView.MarkChanged() => MarkInvoiceChanged();
    void IDiscountPromptView.PushUndoSnapshot() => PushUndoSnapshot();

    /// <summary>
    /// Resets the preview area first, disposing the old image, then shows one of three outcomes.
    /// With no document the hint stays visible. A PDF offers the open button instead of an image.
    /// Anything else is decoded as an image, falling back to an unavailable hint.
    /// </summary>
    private void LoadPreview()
    {
        // The old image is disposed before it is replaced, because this control owns each Bitmap
        // it creates here.
        _preview.Image?.Dispose();
        _preview.Image = null;
        _previewHint.Visible = true;
        _openPdfButton.Enabled = false;
        _openPdfButton.Visible = false;
        // A null or zero-length document leaves the hint visible with whatever text it already
        // had, and the PDF button hidden.
        if (_selectedDocument is null || _selectedDocument.Length == 0)
        {
            return;
        }

        // PDFs are never rendered inline. The MIME comparison ignores case, so "Application/PDF"
        // also matches.
        if (string.Equals(_selectedMimeType, "application/pdf", StringComparison.OrdinalIgnoreCase))
        {
            _previewHint.Text = Strings.Get("Preview_PdfReady");
            _openPdfButton.Enabled = true;
            _openPdfButton.Visible = true;
            return;
        }

        try
        {
            using var stream = new MemoryStream(_selectedDocument);
            // The decoded image is copied into a new Bitmap so that both the stream and the source
            // image can be disposed at the end of this block. GDI+ images loaded from a stream
            // need that stream to stay open for their whole lifetime.
            using var image = Image.FromStream(stream);
            _preview.Image = new Bitmap(image);
            _previewHint.Visible = false;
        }
        catch
        {
            // Any decode failure lands here, including unsupported formats and corrupt bytes. The
            // hint stays visible with the unavailable text and no image is set.
            _previewHint.Text = Strings.Get("Preview_Unavailable");
        }
    }

    private void OpenCurrentPdf()
    {
        try
        {
            // Any exception from opening the PDF is turned into a warning box owned by this
            // control, so a failed launch never propagates to the caller.
            DocumentPreviewLauncher.OpenPdf(_selectedDocument, _selectedFileName);
        }
        catch (Exception)
        {
            MessageBox.Show(this, Strings.Get("History_PdfOpenFailed"), "Invoice AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Formats with two decimals in the current culture. A null amount gives an empty string, so
    /// blank editors stay blank.
    /// </summary>
    private static string FormatAmount(decimal? amount)
    {
        return amount?.ToString("N2") ?? "";
    }

    /// <summary>
    /// Maps a file extension to a MIME type after lowercasing it, so "scan.JPEG" gives image/jpeg.
    /// A path with no extension or an unlisted one gives null.
    /// </summary>
    private static string? GuessMimeType(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            _ => null
        };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases the preview Bitmap created in LoadPreview. The null checks cover disposal
            // before the preview has been built or when no image is shown.
            _preview?.Image?.Dispose();
        }
        base.Dispose(disposing);
    }

    // Инвойс - обычный лист, прокручивающийся целиком: при таком числе элементов ручная раскладка
    // однозначно побеждает любые тонкости авторазмера DevExpress. Шапка с действиями закреплена
    // сверху, таблица и подвал резиновые.
    private Control BuildScreen()
    {
        // Подвал из двух строк: сверху итоговые статусы, снизу служебные строки и кнопки
        // подвала у правого края.
        var top = new Panel { Dock = DockStyle.Fill };
        // The filling body is added first, so it is laid out last and takes whatever space the
        // footer, header rows and toolbar leave.
        top.Controls.Add(BuildBody());
        top.Controls.Add(BuildFooter());
        // Adding the header rows in reverse, with the toolbar added last, keeps the toolbar at the
        // very top and the document group above the matching group.
        foreach (var row in BuildHeaderRows().Reverse()) top.Controls.Add(row);
        top.Controls.Add(BuildToolbar());

        // The outer panel scrolls once the window is smaller than the minimum content size,
        // instead of squeezing the inner layout below it.
        return new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            AutoScrollMinSize = new Size(MinimumContentWidth, MinimumContentHeight),
            Padding = new Padding(8),
            Controls = { top }
        };
    }

    private Control BuildToolbar()
    {
        // Tooltips are assigned here, so they exist only after the toolbar has been built.
        ApplyTooltips();
        _filePath.Properties.NullValuePrompt = Strings.Get("Import_NoFileSelected");
        _filePath.Properties.NullValuePromptShowForEmptyValue = true;
        // Anchoring left and right stretches the path editor across its percent-width column.
        _filePath.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _filePath.Margin = new Padding(6, 3, 10, 3);

        // Поле пути получает всю доступную ширину между группами кнопок.
        var toolbar = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 3,
            RowCount = 1,
            AutoSize = true,
            Padding = new Padding(0, 0, 0, 4)
        };
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The middle column takes all remaining width (100 percent), while the two button groups
        // keep their natural size.
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        toolbar.Controls.Add(Row(Primary(_selectButton), Primary(_recognizeButton)), 0, 0);
        toolbar.Controls.Add(_filePath, 1, 0);
        toolbar.Controls.Add(Row(Plain(_historyButton), Plain(_queueButton), Plain(_helpButton), Plain(CreateMoreButton())), 2, 0);
        return toolbar;
    }

    private Control[] BuildHeaderRows()
    {
        var document = HeaderFlow(
            GroupCaption(Strings.Get("Import_GroupDocument")),
            FieldPair(Strings.Get("Import_InvoiceNumberLabel"), _invoiceNumber),
            FieldPair(Strings.Get("Common_DateLabel"), _invoiceDate),
            FieldPair(Strings.Get("Import_DueDateLabel"), _dueDate),
            FieldPair(Strings.Get("Import_SupplierLabel"), _supplier),
            FieldPair(Strings.Get("Import_CurrencyLabel"), _currency),
            FieldPair(Strings.Get("Import_WithoutVatLabel"), _totalWithoutVat),
            FieldPair(Strings.Get("Import_VatLabel"), _vatAmount),
            FieldPair(Strings.Get("Import_WithVatLabel"), _totalAmount),
            FieldPair(Strings.Get("Import_ExciseLabel"), _exciseAmount));
        // The checkbox is sized to its text before being placed into a non-wrapping row, which
        // does not resize it.
        SizeToText(_singleStore);
        var matching = HeaderFlow(
            GroupCaption(Strings.Get("Import_GroupSyrve")),
            FieldPair(Strings.Get("Import_SyrveSupplierLabel"), _syrveSupplier),
            Row(Plain(_createSupplierButton), Plain(_reloadReferencesButton)),
            _supplierMatchCaption,
            Row(_singleStore),
            FieldPair(Strings.Get("Import_StoreLabel"), _headerStore),
            Row(Plain(_applyStoreButton)),
            FieldPair(Strings.Get("Import_ConceptionLabel"), _conception));
        // The document group comes first; BuildScreen reverses this array to keep that order on
        // screen.
        return [document, matching];
    }

    private Control BuildBody()
    {
        _bodySplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
        var split = _bodySplit;
        // While the user has not chosen the preview state, every resize re-evaluates whether the
        // preview panel should be shown.
        split.Resize += (_, _) =>
        {
            if (!_previewChosenByUser) ApplyAutomaticPreview(split);
        };

        _warnings.Dock = DockStyle.Bottom;
        _warnings.Height = WarningsHeight;
        _itemsGrid.Dock = DockStyle.Fill;
        // Inside the grid panel the items grid fills the space left by the warnings strip at the
        // bottom and the grid toolbar and legend, which are added after it so they are laid out
        // first.
        var grid = new Panel { Dock = DockStyle.Fill };
        grid.Controls.Add(_itemsGrid);
        grid.Controls.Add(_warnings);
        grid.Controls.Add(BuildLegend());
        grid.Controls.Add(BuildGridToolbar());
        split.Panel1.Controls.Add(grid);

        // Превью занимает правую панель и скрывается переключателем над таблицей.
        var preview = new Panel { Dock = DockStyle.Fill };
        preview.Controls.Add(_previewHint);
        preview.Controls.Add(_preview);
        split.Panel2.Controls.Add(preview);
        return split;
    }

    /// <summary>
    /// Shows the preview panel on wide screens and hides it on narrow ones. It changes anything
    /// only when the current state differs from the wanted one.
    /// </summary>
    private void ApplyAutomaticPreview(SplitContainer split)
    {
        // До первой раскладки размеры нулевые: решение по ним ничего не значит.
        if (split.Width < 600) return;
        // Example: at or above PreviewMinimumScreenWidth, wantPanel is true. If Panel2Collapsed is
        // also true, the panel is hidden but wanted, so the check below passes and the panel is
        // expanded.
        bool wantPanel = split.Width >= PreviewMinimumScreenWidth;
        if (split.Panel2Collapsed == wantPanel)
        {
            split.Panel2Collapsed = !wantPanel;
            if (wantPanel) split.SplitterDistance = split.Width * WarningsHeight / 100;
            // The toggle caption is kept in step with the state chosen automatically, so the next
            // manual click reads correctly.
            _togglePreviewButton.Text = Strings.Get(wantPanel ? "Import_HidePreviewButton" : "Import_ShowPreviewButton");
        }
    }

    private Control BuildGridToolbar()
    {
        // Штатный диалог настройки колонок таблицы.
        _columnsButton.Click += (_, _) => _itemsView.ShowCustomization();

        // Related buttons are grouped so that the wrap panel breaks lines between groups, which
        // have wider gaps than buttons within a row.
        var toolbar = new WrapPanel { Padding = new Padding(0, 0, 0, 2) };
        toolbar.Controls.Add(Group(Plain(_confirmMatchesButton), Plain(_addLineButton), Plain(_deleteLinesButton), Plain(_undoButton)));
        toolbar.Controls.Add(Group(Plain(_searchProductButton), Plain(_createProductButton), Plain(_createSelectedProductsButton)));
        toolbar.Controls.Add(Group(FieldPair(Strings.Get("Common_UnitLabel"), _unitPicker), Plain(_applyUnitButton), Plain(_applyPackageButton)));
        toolbar.Controls.Add(Group(Plain(_columnsButton), Plain(_togglePreviewButton)));
        return toolbar;
    }

    // Легенда обозначений состояния строк таблицы.
    private Control BuildLegend()
    {
        return new WrapPanel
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
    }

    /// <summary>
    /// Builds a bottom-docked, auto-sizing footer of two rows. The first splits status and summary
    /// 50/50. The second has a stretching left stack and the action buttons at the right edge.
    /// </summary>
    private Control BuildFooter()
    {
        _status.Dock = DockStyle.Fill;
        // No wrapping plus word-ellipsis trimming keeps long status or summary text on one line,
        // cut at a word boundary with an ellipsis.
        _status.AutoSizeMode = LabelAutoSizeMode.Horizontal;
        _status.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
        _status.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisWord;
        _summary.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
        _summary.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisWord;
        // Счётчик бюджета и служебная строка без авторазмера: их размер задаёт ячейка таблицы.
        _ocrBudgetIndicator.AutoSize = false;
        _ocrBudgetIndicator.AutoSizeMode = LabelAutoSizeMode.Horizontal;
        _ocrBudgetIndicator.Dock = DockStyle.Fill;
        _ocrBudgetIndicator.Margin = new Padding(0);
        _ocrBudgetIndicator.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
        _updateNotice.AutoSize = false;
        _updateNotice.AutoSizeMode = LabelAutoSizeMode.Horizontal;
        _updateNotice.Dock = DockStyle.Fill;
        _updateNotice.Margin = new Padding(0);
        _updateNotice.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;

        var statuses = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Height = StatusRowHeight,
            Margin = new Padding(0, 4, 0, 0)
        };
        statuses.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        statuses.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        // The single row takes the full StatusRowHeight, and each half column gets one label.
        statuses.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        statuses.Controls.Add(_status, 0, 0);
        statuses.Controls.Add(_summary, 1, 0);

        SizeToText(_postImmediately);
        var leftStack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Height = StatusRowHeight
        };
        leftStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // The two 50 percent rows split StatusRowHeight evenly between the budget counter and the
        // notice line.
        leftStack.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        leftStack.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        leftStack.Controls.Add(_ocrBudgetIndicator, 0, 0);
        leftStack.Controls.Add(_updateNotice, 0, 1);
        var actionRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true
        };
        // The stretching first column pushes the auto-sized button row against the right edge.
        actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        actionRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        actionRow.Controls.Add(leftStack, 0, 0);
        actionRow.Controls.Add(Row(Plain(_applyDocumentDiscountButton), _postImmediately, Primary(_saveDraftButton)), 1, 0);

        return new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            ColumnCount = 1,
            RowCount = 2,
            AutoSize = true,
            ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f) },
            RowStyles = { new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize) },
            Controls = { { statuses, 0, 0 }, { actionRow, 0, 1 } }
        };
    }

    // Редкие действия (очистка, открытие PDF, перезагрузка каталога) живут в выпадающем меню -
    // так шапка остаётся короткой.
    private SimpleButton CreateMoreButton()
    {
        var menu = new ContextMenuStrip();
        var clear = new ToolStripMenuItem(Strings.Get("Import_ClearCurrentButton"));
        clear.Click += (_, _) => ClearCurrentInvoice();
        var openPdf = new ToolStripMenuItem(Strings.Get("History_OpenPdf"));
        openPdf.Click += (_, _) => OpenCurrentPdf();
        var reload = new ToolStripMenuItem(Strings.Get("Import_ReloadCatalogButton"));
        reload.Click += (_, _) => LoadCatalog();
        menu.Items.AddRange(new ToolStripItem[] { clear, openPdf, reload });
        // Each time the menu opens, its items copy the enabled and visible state of the
        // corresponding buttons. The menu therefore follows whatever logic updates those buttons,
        // with no separate bookkeeping.
        menu.Opening += (_, _) =>
        {
            clear.Enabled = _clearCurrentButton.Enabled;
            openPdf.Visible = _openPdfButton.Visible;
            openPdf.Enabled = _openPdfButton.Enabled;
            reload.Enabled = _reloadCatalogButton.Enabled;
        };
        // Opening at (0, button height) places the menu directly under the More button.
        _moreButton.Click += (_, _) => menu.Show(_moreButton, new Point(0, _moreButton.Height));
        return _moreButton;
    }

    // Все кнопки несут подсказки: каждое действие объяснено при наведении.
    private void ApplyTooltips()
    {
        _selectButton.ToolTip = Strings.Get("Tip_ChooseFile");
        _recognizeButton.ToolTip = Strings.Get("Tip_Recognize");
        _historyButton.ToolTip = Strings.Get("Tip_History");
        _queueButton.ToolTip = Strings.Get("Tip_Queue");
        _helpButton.ToolTip = Strings.Get("Tip_Help");
        _moreButton.ToolTip = Strings.Get("Tip_More");
        _createSupplierButton.ToolTip = Strings.Get("Tip_CreateSupplier");
        _reloadReferencesButton.ToolTip = Strings.Get("Tip_ReloadReferences");
        _singleStore.ToolTip = Strings.Get("Tip_SingleStore");
        _applyStoreButton.ToolTip = Strings.Get("Tip_ApplyStore");
        _confirmMatchesButton.ToolTip = Strings.Get("Tip_ConfirmMatches");
        _addLineButton.ToolTip = Strings.Get("Tip_AddLine");
        _deleteLinesButton.ToolTip = Strings.Get("Tip_DeleteLines");
        _undoButton.ToolTip = Strings.Get("Tip_Undo");
        _searchProductButton.ToolTip = Strings.Get("Tip_SearchProduct");
        _createProductButton.ToolTip = Strings.Get("Tip_CreateProduct");
        _createSelectedProductsButton.ToolTip = Strings.Get("Tip_CreateSelected");
        _applyUnitButton.ToolTip = Strings.Get("Tip_ApplyUnit");
        _applyPackageButton.ToolTip = Strings.Get("Tip_ApplyPackage");
        _columnsButton.ToolTip = Strings.Get("Tip_Columns");
        _togglePreviewButton.ToolTip = Strings.Get("Tip_TogglePreview");
        _applyDocumentDiscountButton.ToolTip = Strings.Get("Tip_DistributeDiscount");
        _postImmediately.ToolTip = Strings.Get("Tip_PostImmediately");
        _saveDraftButton.ToolTip = Strings.Get("Tip_SendInvoice");
    }

    /// <summary>
    /// Sets common button sizing and returns the same instance, so calls can be nested inline while
    /// building rows.
    /// </summary>
    private static SimpleButton Plain(SimpleButton button)
    {
        button.AutoSize = true;
        button.Dock = DockStyle.None;
        button.MinimumSize = new Size(0, 26);
        button.Margin = new Padding(0, 2, 6, 2);
        return button;
    }

    /// <summary>
    /// Applies the plain styling first, then raises the minimum height from 26 to 28 and uses a
    /// bold copy of the current font.
    /// </summary>
    private static SimpleButton Primary(SimpleButton button)
    {
        Plain(button);
        button.Appearance.Font = new Font(button.Appearance.Font, FontStyle.Bold);
        button.MinimumSize = new Size(0, 28);
        return button;
    }

    private static void SizeToText(CheckEdit check)
    {
        check.Dock = DockStyle.None;
        // The 30 pixels added to the measured text width leave room for the check glyph and
        // spacing. For example, text measuring 120 gives a width of 150.
        check.Width = TextRenderer.MeasureText(check.Text, check.Font).Width + 30;
        check.Margin = new Padding(0, 4, 8, 0);
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        // Turning off wrapping keeps the controls on one line, and AutoSize lets the row grow to
        // fit them.
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 8, 0), Dock = DockStyle.None };
        row.Controls.AddRange(controls);
        return row;
    }

    private static FlowLayoutPanel Group(params Control[] controls)
    {
        // Same as Row but with a 14-pixel right gap instead of 8, to separate groups visibly.
        var group = Row(controls);
        group.Margin = new Padding(0, 0, 14, 0);
        return group;
    }

    private static WrapPanel HeaderFlow(params Control[] controls)
    {
        var flow = new WrapPanel
        {
            Padding = new Padding(0, 0, 0, 2)
        };
        flow.Controls.AddRange(controls);
        return flow;
    }

    // Подпись - отдельный лейбл слева от редактора.
    private static Control FieldPair(string caption, Control editor)
    {
        // The non-wrapping pair keeps the label and its editor together when the surrounding wrap
        // panel breaks lines.
        var pair = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 10, 2) };
        // The 2-pixel top margin lines the editor up with its caption label.
        editor.Margin = new Padding(0, 2, 0, 0);
        pair.Controls.Add(FieldLabel(caption));
        pair.Controls.Add(editor);
        return pair;
    }

    private static LabelControl GroupCaption(string text)
    {
        // The 7-pixel top margin lines the bold caption up with the field pairs next to it in the
        // header flow.
        var label = new LabelControl { Text = text, Margin = new Padding(0, 7, 10, 0) };
        label.Appearance.Font = new Font(label.Appearance.Font, FontStyle.Bold);
        return label;
    }
}
