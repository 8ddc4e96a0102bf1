/*
 * Lets the user turn parsed invoice lines into new product records in bulk. Each non-null line
 * becomes an editable row, pre-filled with its name, a unit matched by name and the first
 * available type; the user then sets group, unit and type per row or through the toolbar defaults.
 * The grid and every command handler share one binding list of rows, and because rows raise no
 * change notifications, each handler that edits rows in code resets the bindings afterwards. The
 * form closes with OK only after Confirm finds every ticked row complete, and the caller then
 * reads SelectedRows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

using Resto.Data;

using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.Import
{
    /// <summary>
    /// Modal picker built through Create: the toolbar applies defaults to ticked rows, and the
    /// footer confirms or cancels.
    /// </summary>
    internal sealed class BatchProductCreationDialog : Form
    {
        // «Не менять» — первый пункт каждого умолчания.
        private static readonly string ClearDefaultOption = Strings.Get("Common_DoNotChange");

        /// <summary>
        /// Single source of rows for the grid, SelectedRows and every handler; the set of rows is
        /// fixed at construction and only their fields change.
        /// </summary>
        private readonly BindingList<BatchProductCreationRow> _rows;
        /// <summary>
        /// Toolbar defaults: index 0 of each holds the do-not-change text, so a fresh dialog
        /// applies nothing until the user picks a real value.
        /// </summary>
        private readonly ComboBoxEdit _defaultGroup;
        private readonly ComboBoxEdit _defaultUnit;
        private readonly ComboBoxEdit _defaultType;

        private BatchProductCreationDialog(IEnumerable<ParsedLine> lines, ProductCreationOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");
            Text = Strings.Get("BatchCreate_Title");
            Width = 1080;
            Height = 570;
            MinimizeBox = false;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;

            // Null lines are dropped. A row gets the unit whose local name equals the recognized
            // unit text ignoring case (null when none matches), and the first entry of
            // options.Types as its type, while its group starts empty.
            _rows = new BindingList<BatchProductCreationRow>((lines ?? Enumerable.Empty<ParsedLine>())
                .Where(line => line != null)
                .Select(line => new BatchProductCreationRow(line, FindUnit(options.Units, line.Unit), options.Types[0]))
                .ToList());
            _defaultGroup = CreateCombo(220, options.Groups);
            _defaultUnit = CreateCombo(160, options.Units);
            _defaultType = CreateCombo(140, options.Types);

            var defaults = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, WrapContents = false,
                Padding = new Padding(8, 7, 8, 0) };
            defaults.Controls.Add(new LabelControl { Text = Strings.Get("BatchCreate_GroupForSelectedLabel"), Margin = new Padding(0, 7, 5, 0) });
            defaults.Controls.Add(_defaultGroup);
            defaults.Controls.Add(new LabelControl { Text = Strings.Get("Common_UnitLabel"), Margin = new Padding(12, 7, 5, 0) });
            defaults.Controls.Add(_defaultUnit);
            defaults.Controls.Add(new LabelControl { Text = Strings.Get("Common_TypeLabel"), Margin = new Padding(12, 7, 5, 0) });
            defaults.Controls.Add(_defaultType);
            var apply = new SimpleButton { Text = Strings.Get("BatchCreate_ApplyToSelected"), Width = 180 };
            apply.Click += (sender, args) => ApplyDefaults();
            defaults.Controls.Add(apply);
            var selectAll = new SimpleButton { Text = Strings.Get("Common_SelectAll"), Width = 120 };
            selectAll.Click += (sender, args) => SetSelected(true);
            defaults.Controls.Add(selectAll);
            var clearSelection = new SimpleButton { Text = Strings.Get("Common_ClearSelection"), Width = 110 };
            clearSelection.Click += (sender, args) => SetSelected(false);
            defaults.Controls.Add(clearSelection);

            // The grid binds straight to _rows, so edits made in its cells write into the row
            // objects.
            var grid = new GridControl { Dock = DockStyle.Fill, DataSource = _rows };
            var view = new GridView(grid);
            grid.MainView = view;
            ConfigureGrid(view, grid, options);

            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46,
                FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            var cancel = new SimpleButton { Text = Strings.Get("Common_Cancel"), Width = 110, DialogResult = DialogResult.Cancel };
            // Create has no DialogResult of its own, so a click or Enter runs Confirm and the form
            // stays open while validation fails; Cancel closes at once.
            var create = new SimpleButton { Text = Strings.Get("BatchCreate_CreateSelected"), Width = 180 };
            create.Click += (sender, args) => Confirm();
            footer.Controls.Add(cancel);
            footer.Controls.Add(create);

            // WinForms docks controls in reverse order of addition, so adding the Fill grid first
            // lets the top and bottom panels take their strips before the grid fills the rest.
            Controls.Add(grid);
            Controls.Add(defaults);
            Controls.Add(footer);
            AcceptButton = create;
            CancelButton = cancel;
        }

        /// <summary>
        /// Builds a new list on each call, a snapshot of the rows ticked at that moment.
        /// </summary>
        public IReadOnlyList<BatchProductCreationRow> SelectedRows => _rows.Where(row => row.Selected).ToList();

        public static BatchProductCreationDialog Create(IEnumerable<ParsedLine> lines, ProductCreationOptions options) =>
            new BatchProductCreationDialog(lines, options);

        /// <summary>
        /// Fills a toolbar combo with the do-not-change text followed by the given values; a null
        /// sequence leaves only that first item, which is selected.
        /// </summary>
        private static ComboBoxEdit CreateCombo<T>(int width, IEnumerable<T> values) where T : class
        {
            var combo = new ComboBoxEdit { Width = width };
            combo.Properties.TextEditStyle = TextEditStyles.Standard;
            combo.Properties.Items.Add(ClearDefaultOption);
            foreach (T value in values ?? Enumerable.Empty<T>())
                combo.Properties.Items.Add(value);
            combo.SelectedIndex = 0;
            return combo;
        }

        /// <summary>
        /// Example: recognized text "KG" matches a unit whose NameLocal is "kg"; the first match
        /// wins, and no match gives null.
        /// </summary>
        private static MeasureUnit FindUnit(IEnumerable<MeasureUnit> units, string recognizedUnit) =>
            (units ?? Enumerable.Empty<MeasureUnit>()).FirstOrDefault(unit =>
                string.Equals(unit.NameLocal, recognizedUnit, StringComparison.OrdinalIgnoreCase));

        private static void ConfigureGrid(GridView view, GridControl grid, ProductCreationOptions options)
        {
            // Only the columns added below appear; other row properties such as Source stay
            // hidden.
            view.OptionsBehavior.AutoPopulateColumns = false;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ShowIndicator = false;
            // Editors open on the first mouse press, so a checkbox toggles with one click.
            view.OptionsBehavior.EditorShowMode = EditorShowMode.MouseDown;
            var groups = new RepositoryItemComboBox { TextEditStyle = TextEditStyles.Standard };
            foreach (ProductGroup group in options.Groups) groups.Items.Add(group);
            var units = new RepositoryItemComboBox { TextEditStyle = TextEditStyles.Standard };
            foreach (MeasureUnit unit in options.Units) units.Items.Add(unit);
            var types = new RepositoryItemComboBox { TextEditStyle = TextEditStyles.Standard };
            foreach (ProductType type in options.Types) types.Items.Add(type);
            // Registering the editors with the grid lets the Group, Unit and Type columns use them
            // through ColumnEdit.
            grid.RepositoryItems.Add(groups);
            grid.RepositoryItems.Add(units);
            grid.RepositoryItems.Add(types);
            // The number and source-name columns are read-only; the tick, name, group, unit and
            // type can be edited.
            AddColumn(view, nameof(BatchProductCreationRow.Selected), Strings.Get("BatchCreate_ColSelect"), 70, true);
            AddColumn(view, nameof(BatchProductCreationRow.SourceLineNumber), Strings.Get("Common_ColNumber"), 45, false);
            AddColumn(view, nameof(BatchProductCreationRow.SourceName), Strings.Get("Common_ColSourceName"), 300, false);
            AddColumn(view, nameof(BatchProductCreationRow.ProductName), Strings.Get("Common_ColSyrveName"), 300, true);
            AddColumn(view, nameof(BatchProductCreationRow.Group), Strings.Get("Common_ColGroup"), 190, true).ColumnEdit = groups;
            AddColumn(view, nameof(BatchProductCreationRow.Unit), Strings.Get("Common_ColUnit"), 130, true).ColumnEdit = units;
            AddColumn(view, nameof(BatchProductCreationRow.Type), Strings.Get("Common_ColType"), 110, true).ColumnEdit = types;
        }

        private static GridColumn AddColumn(GridView view, string field, string caption, int width, bool editable)
        {
            GridColumn column = view.Columns.AddField(field);
            column.Caption = caption;
            column.Width = width;
            column.Visible = true;
            column.OptionsColumn.AllowEdit = editable;
            return column;
        }

        /// <summary>
        /// Copies each toolbar default that holds a real value into every ticked row, leaving a
        /// field alone when its default is do-not-change. Warns and stops when no row is ticked or
        /// when all three defaults are do-not-change.
        /// </summary>
        private void ApplyDefaults()
        {
            IReadOnlyList<BatchProductCreationRow> selected = SelectedRows;
            if (selected.Count == 0)
            {
                MessageBox.Show(this, Strings.Get("BatchCreate_NoRowsSelectedForDefaults"), "Invoice AI",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // «Не менять» — строка, поэтому через as она даёт null и умолчание считается пустым.
            var group = _defaultGroup.SelectedItem as ProductGroup;
            var unit = _defaultUnit.SelectedItem as MeasureUnit;
            var type = _defaultType.SelectedItem as ProductType;
            if (group == null && unit == null && type == null)
            {
                MessageBox.Show(this, Strings.Get("BatchCreate_NoDefaultChosen"), "Invoice AI",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Example: group G chosen, unit and type left at do-not-change; each ticked row gets
            // Group = G and keeps its unit and type.
            foreach (BatchProductCreationRow row in selected)
            {
                if (group != null) row.Group = group;
                if (unit != null) row.Unit = unit;
                if (type != null) row.Type = type;
            }
            // Rows do not notify the grid of property changes, so without this the grid would keep
            // showing the old values.
            _rows.ResetBindings();
        }

        private void SetSelected(bool value)
        {
            // Affects every row in the list, not only the visible or focused ones.
            foreach (BatchProductCreationRow row in _rows) row.Selected = value;
            _rows.ResetBindings();
        }

        /// <summary>
        /// Sets DialogResult to OK, which closes the modal form, only when at least one row is
        /// ticked and every ticked row has a non-blank name plus a group, unit and type; otherwise
        /// it warns and the form stays open. Unticked rows are never checked.
        /// </summary>
        private void Confirm()
        {
            IReadOnlyList<BatchProductCreationRow> selected = SelectedRows;
            if (selected.Count == 0)
            {
                MessageBox.Show(this, Strings.Get("BatchCreate_NoRowsSelectedForCreate"), "Invoice AI",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Example: among three ticked rows, one has a blank name and one lacks a group, so the
            // message reports 2.
            List<BatchProductCreationRow> incomplete = selected.Where(row => string.IsNullOrWhiteSpace(row.ProductName)
                || row.Group == null || row.Unit == null || row.Type == null).ToList();
            if (incomplete.Count > 0)
            {
                MessageBox.Show(this, Strings.Format("BatchCreate_IncompleteRows", incomplete.Count),
                    Strings.Get("BatchCreate_CheckProductsTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>
    /// One editable grid row: the parsed line it came from plus the product values the user
    /// chooses.
    /// </summary>
    internal sealed class BatchProductCreationRow
    {
        public BatchProductCreationRow(ParsedLine source, MeasureUnit unit, ProductType type)
        {
            Source = source ?? throw new ArgumentNullException("source");
            // Every row starts ticked, so confirming right away targets all lines.
            Selected = true;
            ProductName = source.Name ?? string.Empty;
            Unit = unit;
            Type = type;
        }

        public ParsedLine Source { get; }
        public bool Selected { get; set; }
        /// <summary>
        /// Read-only pass-throughs from the source line for the two display columns.
        /// </summary>
        public int? SourceLineNumber => Source.SourceLineNumber;
        public string SourceName => Source.Name;
        public string ProductName { get; set; }
        public ProductGroup Group { get; set; }
        public MeasureUnit Unit { get; set; }
        public ProductType Type { get; set; }
    }
}
