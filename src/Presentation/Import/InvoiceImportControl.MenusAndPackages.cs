using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Grid;
using Resto.Data;
using InvoiceAI.Application.Importing;
using InvoiceAI.Application.Matching;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Learning;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.Import
{
    /// <summary>Главный экран: выбор файла PDF, распознавание, сопоставление и отправка в Syrve.</summary>
    public sealed partial class InvoiceImportControl : UserControl, InvoiceAI.Application.Importing.IDiscountPromptView
    {
        // Утилитарное меню колонки товаров открывается под кнопкой «⋯» и
        // перестраивается перед каждым разворотом (доступность зависит от
        // выделенных строк и состояния формы).
        private void ShowMoreMenu(ContextMenuStrip menu, Action refresh)
        {
            ShowMenuBelow(menu, _moreButton, refresh);
        }

        // Открывает любое утилитарное меню вплотную под нажатой кнопкой,
        // в пределах рабочей области экрана.
        private void ShowMenuBelow(ContextMenuStrip menu, SimpleButton button, Action refresh)
        {
            // Refresh runs before measuring, so the preferred size and placement use the current
            // item texts, such as the preview toggle caption. The Opening handler then refreshes
            // once more.
            refresh();
            // The button rectangle is converted to screen coordinates because both the placement
            // and the working area are screen-based.
            var anchor = button.RectangleToScreen(button.ClientRectangle);
            menu.Show(DropDownPlacement.Below(
                anchor, menu.GetPreferredSize(Size.Empty), _workingAreaOf(anchor)));
        }

        // Кнопка «Инструменты»: меню действий над выделенными строками и таблицей;
        // доступность пунктов обновляется при каждом открытии меню.
        private SimpleButton CreateToolsButton()
        {
            var menu = _toolsMenu = new ContextMenuStrip();

            var createSelected = new ToolStripMenuItem(Strings.Get("Import_CreateSelectedButton"))
            {
                ToolTipText = Strings.Get("Tip_CreateSelected")
            };
            createSelected.Click += (s, e) => CreateProductsForSelectedLines();

            var unit = new ToolStripMenuItem(Strings.Get("Import_ApplyUnitButton"))
            {
                ToolTipText = Strings.Get("Tip_ApplyUnit")
            };
            var package = new ToolStripMenuItem(Strings.Get("Import_ApplyPackageButton"))
            {
                ToolTipText = Strings.Get("Tip_ApplyPackage")
            };
            // Принудительный пересчёт упаковок — в том числе строк, правленных вручную.
            package.Click += (s, e) => RecalculatePackages(LinesForBulkAction(), force: true);
            var columnsToggle = new ToolStripMenuItem(Strings.Get("Import_ColumnsButton"))
            {
                ToolTipText = Strings.Get("Tip_Columns")
            };
            // Окно настройки колонок таблицы: вернуть скрытые, убрать или переставить.
            columnsToggle.Click += (s, e) => _itemsView.ShowCustomization();

            // Показ и скрытие просмотра документа; надпись повторяет кнопку просмотра.
            var photo = new ToolStripMenuItem
            {
                ToolTipText = Strings.Get("Tip_TogglePreview")
            };
            photo.Click += (s, e) => TogglePreviewPanel();

            menu.Items.AddRange(new ToolStripItem[] { createSelected, unit, package,
                new ToolStripSeparator(), columnsToggle, photo });

            Action refresh = () =>
            {
                // The menu item follows the enabled state of the on-form button, so both entry
                // points obey one rule.
                createSelected.Enabled = _createSelectedProductsButton.Enabled;
                photo.Text = _togglePreviewButton.Text;
                FillUnitMenu(unit);
            };
            menu.Opening += (s, e) => refresh();
            // The existing _toolsButton field is wired to open the menu and is then returned.
            _toolsButton.Click += (s, e) => ShowMenuBelow(menu, _toolsButton, refresh);
            return _toolsButton;
        }

        // Пункты единиц измерения собираются при каждом открытии меню; меню
        // доступно, только если выделены строки.
        private void FillUnitMenu(ToolStripMenuItem parent)
        {
            // Clearing first keeps repeated openings from stacking duplicate unit items.
            parent.DropDownItems.Clear();
            foreach (MeasureUnit unit in _measureUnits)
            {
                // Each menu item's handler captures its own unit through this local.
                var description = unit;
                var item = new ToolStripMenuItem(unit.NameLocal);
                item.Click += (s, e) => ApplyUnitToLines(GetSelectedLines(), description);
                parent.DropDownItems.Add(item);
            }
            // The submenu stays disabled when there are no units or no selected lines, and it is
            // re-evaluated on every opening.
            parent.Enabled = parent.DropDownItems.Count > 0 && GetSelectedLines().Count > 0;
        }

        // Скрытый экран закрывает и окно настройки колонок.
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // _itemsView may still be null here, and then the call is skipped.
            if (!Visible) _itemsView?.HideCustomization();
        }

        // Поясняющие подсказки кнопок и флажков.
        private void ApplyTooltips()
        {
            _selectButton.ToolTip = Strings.Get("Tip_ChooseFile");
            _recognizeButton.ToolTip = Strings.Get("Tip_Recognize");
            _historyButton.ToolTip = Strings.Get("Tip_History");
            _queueButton.ToolTip = Strings.Get("Tip_Queue");
            _helpButton.ToolTip = Strings.Get("Tip_Help");
            _moreButton.ToolTip = Strings.Get("Tip_More");
            _toolsButton.ToolTip = Strings.Get("Tip_Tools");
            _createSupplierButton.ToolTip = Strings.Get("Tip_CreateSupplier");
            _singleStore.ToolTip = Strings.Get("Tip_SingleStore");
            _applyStoreButton.ToolTip = Strings.Get("Tip_ApplyStore");
            _confirmMatchesButton.ToolTip = Strings.Get("Tip_ConfirmMatches");
            _addLineButton.ToolTip = Strings.Get("Tip_AddLine");
            _deleteLinesButton.ToolTip = Strings.Get("Tip_DeleteLines");
            _undoButton.ToolTip = Strings.Get("Tip_Undo");
            _searchProductButton.ToolTip = Strings.Get("Tip_SearchProduct");
            _createProductButton.ToolTip = Strings.Get("Tip_CreateProduct");
            _applyDocumentDiscountButton.ToolTip = Strings.Get("Tip_DistributeDiscount");
            _postImmediately.ToolTip = Strings.Get("Tip_PostImmediately");
            _saveDraftButton.ToolTip = Strings.Get("Tip_SendInvoice");
        }

        // Плоская кнопка по размеру надписи — без привязки к краю панели: иначе
        // надпись обрезается.
        private static SimpleButton Plain(SimpleButton button)
        {
            button.AutoSize = true;
            button.Dock = DockStyle.None;
            button.MinimumSize = new Size(0, 26);
            button.Margin = new Padding(0, 2, 6, 2);
            return button;
        }

        // Основное действие шага — на ней взгляд: заметнее, но в той же высоте строки.
        private static SimpleButton Primary(SimpleButton button)
        {
            Plain(button);
            button.Appearance.Font = new Font(button.Appearance.Font, FontStyle.Bold);
            // The primary button is 2 pixels taller than the plain minimum.
            button.MinimumSize = new Size(0, 28);
            return button;
        }

        // Подпись флажка выводится полностью: ширина считается по тексту с запасом
        // на сам флажок.
        private static void SizeToText(CheckEdit check)
        {
            check.Dock = DockStyle.None;
            // The 30 pixels leave room for the check box glyph beside the measured caption.
            check.Width = TextRenderer.MeasureText(check.Text, check.Font).Width + 30;
            check.Margin = new Padding(0, 4, 8, 0);
        }

        // Группа элементов, переносящихся одним блоком целиком (0724-6), — подпись
        // с полем, кнопки с их флажками.
        private static FlowLayoutPanel Row(params Control[] controls)
        {
            // The row never wraps internally; wrapping happens only between whole rows in the
            // enclosing panel.
            var row = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, 0, 8, 0),
                Dock = DockStyle.None
            };
            row.Controls.AddRange(controls);
            return row;
        }

        // Шапка шага переносит кнопки по строкам, а не режет их за краем (0724-6).
        private static Shared.WrapPanel HeaderFlow(params Control[] controls)
        {
            var flow = new Shared.WrapPanel
            {
                Padding = new Padding(0, 0, 0, 2),
                Dock = DockStyle.None,
                FitHeight = true
            };
            flow.Controls.AddRange(controls);
            return flow;
        }

        // Каждый крупный блок формы — в рамке: рамка шага — с номером и подписью.
        private Shared.FramePanel Step(Control content, int number, string captionKey)
        {
            return Framed(new Shared.FramePanel(
                content, Shared.FrameKind.Step, Strings.Get(captionKey), number, false)
            { AutoSize = true });
        }

        // Рамка группы элементов одной строкой; подпись необязательна.
        private Shared.FramePanel Cluster(string caption, params Control[] controls)
        {
            return Framed(new Shared.FramePanel(
                Row(controls), Shared.FrameKind.Cluster, caption, 0, caption == null)
            { AutoSize = true, FitWidth = true, Margin = new Padding(0, 0, 8, 1) });
        }

        private Shared.FramePanel Framed(Shared.FramePanel frame)
        {
            // Every framed panel is recorded in _frames before it is returned.
            _frames.Add(frame);
            return frame;
        }

        // Подпись и само поле вместе — чтобы оператор видел, за что отвечает поле.
        private static Control FieldPair(string caption, Control editor)
        {
            var pair = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, 0, 7, 2)
            };
            editor.Margin = new Padding(0, 2, 0, 0);
            pair.Controls.Add(FieldLabel(caption));
            pair.Controls.Add(editor);
            return pair;
        }

        private static LabelControl GroupCaption(string text)
        {
            var label = new LabelControl { Text = text, Margin = new Padding(0, 7, 10, 0) };
            label.Appearance.Font = new Font(label.Appearance.Font, FontStyle.Bold);
            return label;
        }

        // Цветной образец с подписью — чтобы оператор знал, что значит каждый цвет в товарах.
        private static Control LegendItem(Color color, string text)
        {
            var swatch = new Panel
            {
                Width = 14,
                Height = 14,
                BackColor = color,
                Margin = new Padding(0, 3, 4, 0),
                BorderStyle = BorderStyle.FixedSingle
            };
            var label = new LabelControl { Text = text, Margin = new Padding(0, 2, 0, 0) };
            var row = Row(swatch, label);
            row.Margin = new Padding(0, 0, 12, 0);
            return row;
        }

        // Базовая единица товара, его фасовки из справочника Syrve и фасовка,
        // угаданная по наименованию, — допустимый выбор колонки упаковки.
        private void PopulatePackageChoices(ParsedLine line)
        {
            // Both lists are cleared first, so a line without a matched product shows no options
            // left over from an earlier line.
            _packageEditor.Items.Clear();
            _packageChoices.Clear();
            CatalogProduct product = FindMatchedProduct(line);
            if (product == null) return;

            // The base-unit label goes into the editor but not into _packageChoices. Picking it
            // therefore reaches the else branch of ResolvePackageChoice, which gives the name
            // guess only if its label is equal, and NotApplicable otherwise.
            _packageEditor.Items.Add(InvoiceAI.Application.Packaging.PackageResolution.BaseUnitLabel(product.MainUnitName));
            foreach (CatalogContainer container in product.Containers)
            {
                string label = InvoiceAI.Application.Packaging.PackageResolution.FormatContainer(container);
                // Containers that format to the same label collapse to the first one. Later
                // containers with that label cannot be picked from the editor.
                if (!_packageChoices.ContainsKey(label))
                {
                    _packageChoices[label] = container;
                    _packageEditor.Items.Add(label);
                }
            }
            InvoiceAI.Application.Packaging.PackageResolution guess;
            // The guessed label is added only when no base unit or container already shows the
            // same text, so the list has no duplicates.
            if (InvoiceAI.Application.Packaging.PackageResolver.TryGuessFromName(line, product, out guess) &&
                !_packageEditor.Items.Contains(guess.ContainerLabel))
            {
                _packageEditor.Items.Add(guess.ContainerLabel);
            }
        }

        // Выбранный пользователем вариант упаковки становится основой расчёта сумм.
        private void ResolvePackageChoice(ParsedLine line)
        {
            CatalogProduct product = FindMatchedProduct(line);
            // A null label becomes an empty string because a Dictionary lookup with a null key
            // throws.
            string label = line.PackageContainerLabel ?? "";
            InvoiceAI.Application.Packaging.PackageResolution resolution;
            CatalogContainer container;
            if (_packageChoices.TryGetValue(label, out container))
            {
                resolution = new InvoiceAI.Application.Packaging.PackageResolution(container.Ratio, product?.MainUnitName,
                    PackageSource.SyrveContainer, container.Id,
                    InvoiceAI.Application.Packaging.PackageResolution.FormatContainer(container));
            }
            else
            {
                InvoiceAI.Application.Packaging.PackageResolution guess;
                if (InvoiceAI.Application.Packaging.PackageResolver.TryGuessFromName(line, product, out guess) && guess.ContainerLabel == label)
                    resolution = guess;
                else resolution = InvoiceAI.Application.Packaging.PackageResolution.NotApplicable(product?.MainUnitName ?? line.SourceUnit ?? line.Unit);
            }
            InvoiceAI.Application.Packaging.PackageResolver.Apply(line, resolution);
            // This is set after Apply, so later non-forced recalculations leave the operator's
            // choice alone.
            line.PackageManuallyEdited = true;
            RebuildPackageNotices();
        }

        // Пересчёт упаковок строк с сопоставленным товаром; строки с ручными правками —
        // только при force, который сбрасывает и их отметки. Возвращает число
        // пересчитанных строк и неразрешённых среди них.
        private void ResolvePackagesForLines(IEnumerable<ParsedLine> lines, bool force, out int affected, out int flagged)
        {
            affected = 0;
            flagged = 0;
            // A null sequence is treated as no lines. The list is copied before any line is
            // changed.
            foreach (ParsedLine line in (lines ?? Enumerable.Empty<ParsedLine>()).ToList())
            {
                if (!line.MatchedProductId.HasValue) continue;
                // Lines with manual package or amount edits are skipped unless force is set.
                if ((line.PackageManuallyEdited || line.AmountsManuallyEdited) && !force) continue;
                CatalogProduct product = FindMatchedProduct(line);
                if (product == null) continue;
                var resolution = InvoiceAI.Application.Packaging.PackageResolver.Resolve(line, product, _learning);
                InvoiceAI.Application.Packaging.PackageResolver.Apply(line, resolution);
                // The marks are cleared only after the new resolution is applied. The line then
                // counts as untouched again and later automatic passes may recalculate it.
                if (force) // сброс ручных отметок упаковки и сумм
                {
                    line.PackageManuallyEdited = false;
                    line.AmountsManuallyEdited = false;
                }
                affected++;
                // Flagged lines are a subset of affected ones; skipped lines count in neither.
                if (resolution.Source == PackageSource.Unresolved) flagged++;
            }
            // Notices are rebuilt even when nothing was recalculated, so they always reflect the
            // current lines.
            RebuildPackageNotices();
        }

        // Замечания по зачёркнутым на листе строкам пересобираются заново: прежние
        // убираются, по каждой такой строке добавляется своё.
        private void RebuildCrossedOutNotices()
        {
            if (_invoice == null) return;
            string suffix = Strings.Get("CrossedOut_ReviewNotice");
            var crossed = _lines.Where(line => line.CrossedOut)
                .Select(line => InvoiceAI.Application.Packaging.PackageResolver.LinePrefix(line) + suffix).ToList();
            // Earlier crossed-out notices are removed by their ending and the current ones are
            // appended. Repeated calls therefore never duplicate them, and notices for lines no
            // longer crossed out disappear.
            _invoice.Corrections = InvoiceAI.Application.Recognition.NoticeFilters.WithoutEndings(
                _invoice.Corrections, InvoiceAI.Application.Recognition.NoticeFilters.Endings("CrossedOut_ReviewNotice")).Concat(crossed).ToList();
            _warnings.Text = InvoiceAI.Application.Recognition.InvoiceWarningsFormatter.Build(_invoice);
        }

        // Пересчёт упаковок с итогом в строке состояния; при force — с точкой отмены
        // и отметкой изменения накладной.
        private void RecalculatePackages(IEnumerable<ParsedLine> lines, bool force)
        {
            // The undo point is taken before the recalculation, and only for forced runs, which
            // may overwrite manual edits.
            if (force) PushUndoSnapshot();
            int affected;
            int flagged;
            ResolvePackagesForLines(lines, force, out affected, out flagged);
            _itemsView.RefreshData();
            UpdateSummary();
            if (force) MarkInvoiceChanged();
            // For example, 3 recalculated lines with 1 unresolved give the summary, then the
            // review suffix, then a final period.
            _status.Text = affected == 0
                ? Strings.Get("Package_RecalcNone")
                : Strings.Format("Package_RecalcSummary", affected) +
                  (flagged > 0 ? Strings.Format("Package_RecalcReviewSuffix", flagged) : "") + ".";
        }

        // Перечень строк под ревью по единице измерения - в замечаниях накладной.
        private void RebuildPackageNotices()
        {
            if (_invoice == null) return;
            var notices = _lines.Where(l => l.PackageSource == PackageSource.Unresolved)
                .Select(InvoiceAI.Application.Packaging.PackageResolver.BuildReviewNotice);
            // Расхождения единицы с её упаковками - отдельным блоком, предупреждением,
            // а не просто нейтрально в перечне ревью.
            var problems = _lines
                .Where(line => InvoiceAI.Application.Packaging.PackageResolver.IsSuspiciousPackageRatio(line, FindMatchedProduct(line)))
                .Select(line =>
                {
                    InvoiceAI.Application.Packaging.PackageResolution resolution;
                    // The result of TryGuessFromName is not checked, and the notice is built from
                    // whatever resolution it returns.
                    InvoiceAI.Application.Packaging.PackageResolver.TryGuessFromName(line, FindMatchedProduct(line), out resolution);
                    return InvoiceAI.Application.Packaging.PackageResolver.BuildMismatchNotice(line, resolution);
                });
            var combined = notices.Concat(problems).ToList();
            var endings = InvoiceAI.Application.Recognition.NoticeFilters.Endings("Package_ReviewNotice")
                .Concat(InvoiceAI.Application.Recognition.NoticeFilters.Endings("Package_MismatchNotice"));
            // Review and mismatch notices are replaced as one set, and other corrections are kept.
            // Review notices come first, then mismatch notices.
            _invoice.Corrections = InvoiceAI.Application.Recognition.NoticeFilters.WithoutEndings(
                _invoice.Corrections, endings).Concat(combined).ToList();
            _warnings.Text = InvoiceAI.Application.Recognition.InvoiceWarningsFormatter.Build(_invoice);
        }

        // Изменение закупочной цены относительно последней зафиксированной у
        // поставщика - в предупреждение строки.
        private void CheckPriceChange(ParsedLine line, Guid supplierId)
        {
            // The warning is cleared first, so a line without a supplier or a match keeps no stale
            // warning from an earlier product.
            line.PriceChangeWarning = null;
            // Guid.Empty stands for no selected supplier.
            if (supplierId == Guid.Empty || !line.MatchedProductId.HasValue) return;
            decimal? last = _learning.FindLastPrice(supplierId, line.MatchedProductId.Value);
            // The threshold is read from the current company's settings on every check.
            int threshold = InvoiceSettings.Load(CurrentCompany.Id).PriceChangeWarningPercent;
            string change = InvoiceAI.Application.Pricing.PriceChangeChecker.Check(last, line.UnitPriceWithoutVat, threshold);
            // A null result from the checker leaves the line without a warning.
            if (change == null) return;
            line.PriceChangeWarning = InvoiceAI.Application.Packaging.PackageResolver.LinePrefix(line) + change + ".";
        }

        private void RebuildPriceWarningNotices()
        {
            if (_invoice == null) return;
            var notices = _lines.Where(line => !string.IsNullOrEmpty(line.PriceChangeWarning))
                .Select(line => line.PriceChangeWarning).ToList();
            // Price notices are found by the markers of "Price_ChangeMessage" rather than by
            // ending. They are replaced with the current lines' warnings.
            _invoice.Corrections = InvoiceAI.Application.Recognition.NoticeFilters.WithoutMarkers(
                _invoice.Corrections, InvoiceAI.Application.Recognition.NoticeFilters.Markers("Price_ChangeMessage")).Concat(notices).ToList();
            _warnings.Text = InvoiceAI.Application.Recognition.InvoiceWarningsFormatter.Build(_invoice);
        }

        private void ResolveProductChoice(ParsedLine line)
        {
            string name = line.MatchedProductName ?? "";
            // SearchOtherProduct is the list entry that opens the picker instead of choosing a
            // product.
            if (name == SearchOtherProduct)
            {
                // The cell editor is closed before the deferred picker opens.
                _itemsView.CloseEditor();
                // Окно подбора открывается отложенно, а не изнутри обработчика
                // редактора ячейки.
                BeginInvoke((MethodInvoker)delegate
                {
                    _session.ManualSearch();
                    // The picker returns null when closed without a choice, and
                    // FinishProductSearch then restores the line.
                    FinishProductSearch(line, ProductPicker.Show(this, _matcher, line.Name));
                });
                return;
            }
            CatalogProduct product;
            if (_productChoices.TryGetValue(name, out product))
            {
                // Место выбранного товара в показанном списке (с единицы) уходит в
                // учёт выбора; товара нет в списке — выбор без места.
                int rank = _shownRanking.IndexOf(product.Id) + 1;
                ApplyProductChoice(line, product, rank > 0
                    ? InvoiceAI.Domain.OperatorChoice.FromList(rank, false) : null);
            }
        }

        // Окно подбора товара может быть закрыто крестом — строка возвращается к тому,
        // что в ней было.
        private void FinishProductSearch(ParsedLine line, ProductPicker.ProductPickerResult picked)
        {
            if (picked != null)
            {
                ApplyProductChoice(line, picked.Product, picked.ToChoice());
                // Only the picker path marks the invoice changed here.
                MarkInvoiceChanged();
            }
            else RestoreProductName(line);
            _itemsView.RefreshData();
        }

        // Единый путь выбора товара в позиции — из списка и из окна подбора.
        private void ApplyProductChoice(ParsedLine line, CatalogProduct product, InvoiceAI.Domain.OperatorChoice how)
        {
            // The snapshot is taken before any field changes, so undo restores the previous match.
            PushUndoSnapshot();
            line.OperatorChoice = how;
            line.Edits++;
            line.MatchedProductId = product.Id;
            line.MatchedProductName = product.Name;
            line.MatchedProductGroupName = product.GroupName;
            // An operator's choice is always stored as an exact, confirmed match with score 100,
            // and it is not marked as learned.
            line.MatchScore = 100;
            line.Kind = MatchKind.Exact;
            line.Confirmed = true;
            line.ManuallySelected = true;
            line.LearnedMatch = false;
            // Упаковка пересчитывается, только если строка не тронута вручную.
            int affected, flagged;
            // A non-forced pass keeps packages and amounts the operator has edited.
            ResolvePackagesForLines(new[] { line }, false, out affected, out flagged);
            var supplier = GetSelectedReference<InvoiceAI.Application.Importing.SyrveSupplier>(_syrveSupplier);
            // Without a selected supplier the price check is skipped, but the price notices are
            // still rebuilt from the lines.
            if (supplier != null)
                CheckPriceChange(line, supplier.Id);
            RebuildPriceWarningNotices();
        }

        private void RestoreProductName(ParsedLine line)
        {
            // With no matched product the cell is emptied.
            if (!line.MatchedProductId.HasValue)
            {
                line.MatchedProductName = null;
                return;
            }
            // The name is taken again from the catalogue by id, dropping any typed text. If the id
            // is no longer found, the name becomes null.
            CatalogProduct product = _matcher.Find(line.MatchedProductId.Value);
            line.MatchedProductName = product?.Name;
        }
    }
}
