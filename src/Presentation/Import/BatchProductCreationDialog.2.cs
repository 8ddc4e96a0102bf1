/*
 * Shows a grid dialog where recognized invoice lines are reviewed and turned into new products,
 * each with a name, group, unit and type. The constructor builds one BatchProductCreationRow per
 * non-null parsed line, pre-filling the unit by name match and the type with the first option,
 * then wires a defaults bar, the grid and the OK/Cancel bar. The defaults bar copies a chosen
 * group, unit or type onto every ticked row. Confirm closes the dialog with OK only when at least
 * one row is ticked and every ticked row has a name, group, unit and type. Callers then read
 * SelectedRows for the rows to create.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Grid;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Syrve;
using Resto.Data;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.Import
{
    internal sealed class BatchProductCreationDialog : Form
    {
        /// <summary>
        /// Grid data source; rows raise no change events, so code that edits them in bulk must call
        /// ResetBindings.
        /// </summary>
        private readonly BindingList<BatchProductCreationRow> _rows;
        private readonly ComboBoxEdit _defaultGroup;
        private readonly ComboBoxEdit _defaultUnit;
        private readonly ComboBoxEdit _defaultType;
        /// <summary>
        /// First entry of each defaults combo; it is a string, so casting the selection to a domain
        /// type yields null, meaning leave that field unchanged.
        /// </summary>
        private static readonly string ClearDefaultOption = Strings.Get("Common_DoNotChange");

        private BatchProductCreationDialog(IEnumerable<ParsedLine> lines, ProductCreationOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            Text = Strings.Get("BatchCreate_Title");
            Width = 1080;
            Height = 570;
            MinimizeBox = false;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;

            // Null lines are skipped; every row starts ticked with options.Types[0] as its type,
            // so Types needs at least one entry.
            _rows = new BindingList<BatchProductCreationRow>(
                (lines ?? Enumerable.Empty<ParsedLine>())
                    .Where(line => line != null)
                    .Select(line => new BatchProductCreationRow(
                        line,
                        FindUnit(options.Units, line.Unit),
                        options.Types[0]))
                    .ToList());

            _defaultGroup = CreateCombo(220, options.Groups);
            _defaultUnit = CreateCombo(160, options.Units);
            _defaultType = CreateCombo(140, options.Types);

            var defaults = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 42,
                WrapContents = false,
                Padding = new Padding(8, 7, 8, 0)
            };
            defaults.Controls.Add(new LabelControl { Text = Strings.Get("BatchCreate_GroupForSelectedLabel"), Margin = new Padding(0, 7, 5, 0) });
            defaults.Controls.Add(_defaultGroup);
            defaults.Controls.Add(new LabelControl { Text = Strings.Get("Common_UnitLabel"), Margin = new Padding(12, 7, 5, 0) });
            defaults.Controls.Add(_defaultUnit);
            defaults.Controls.Add(new LabelControl { Text = Strings.Get("Common_TypeLabel"), Margin = new Padding(12, 7, 5, 0) });
            defaults.Controls.Add(_defaultType);

            var applyDefaults = new SimpleButton { Text = Strings.Get("BatchCreate_ApplyToSelected"), Width = 180 };
            applyDefaults.Click += (sender, args) => ApplyDefaults();
            defaults.Controls.Add(applyDefaults);

            var selectAll = new SimpleButton { Text = Strings.Get("Common_SelectAll"), Width = 120 };
            selectAll.Click += (sender, args) => SetSelected(true);
            defaults.Controls.Add(selectAll);

            var clearSelection = new SimpleButton { Text = Strings.Get("Common_ClearSelection"), Width = 110 };
            clearSelection.Click += (sender, args) => SetSelected(false);
            defaults.Controls.Add(clearSelection);

            // The grid edits the same BindingList instances, so edits in cells land directly on
            // the row objects.
            var grid = new DevExpress.XtraGrid.GridControl
            {
                Dock = DockStyle.Fill,
                DataSource = _rows
            };
            var view = new GridView(grid);
            grid.MainView = view;
            ConfigureGrid(view, grid, options);

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8)
            };
            var cancel = new SimpleButton { Text = Strings.Get("Common_Cancel"), DialogResult = DialogResult.Cancel, Width = 110 };
            var ok = new SimpleButton { Text = Strings.Get("BatchCreate_CreateSelected"), Width = 180 };
            ok.Click += (sender, args) => Confirm();
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);

            // Docking is applied in reverse of adding order, so the top and bottom panels claim
            // their space first and the Fill grid takes what remains.
            Controls.Add(grid);
            Controls.Add(defaults);
            Controls.Add(buttons);
            // The OK button has no DialogResult, so Enter runs Confirm and the form stays open
            // unless validation passes.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public IReadOnlyList<BatchProductCreationRow> SelectedRows
        {
            // Returns a new list on each read; later changes to the selection are not reflected in
            // it.
            get { return _rows.Where(row => row.Selected).ToList(); }
        }

        public static BatchProductCreationDialog Create(IEnumerable<ParsedLine> lines, ProductCreationOptions options)
        {
            return new BatchProductCreationDialog(lines, options);
        }

        /// <summary>
        /// Item 0 is always the do-not-change entry and is preselected, followed by the values in
        /// input order; a null sequence gives a combo with only that entry.
        /// </summary>
        private static ComboBoxEdit CreateCombo<T>(int width, IEnumerable<T> values)
            where T : class
        {
            var combo = new ComboBoxEdit
            {
                Width = width,
                Properties = { TextEditStyle = TextEditStyles.Standard }
            };
            combo.Properties.Items.Add(ClearDefaultOption);
            foreach (T value in values ?? Enumerable.Empty<T>())
            {
                combo.Properties.Items.Add(value);
            }
            combo.SelectedIndex = 0;
            return combo;
        }

        /// <summary>
        /// Case-insensitive match on NameLocal, first hit wins; for example a line unit "KG" picks
        /// a unit named "kg", and no match gives null, which Confirm later rejects.
        /// </summary>
        private static MeasureUnit FindUnit(IEnumerable<MeasureUnit> units, string recognizedUnit)
        {
            return (units ?? Enumerable.Empty<MeasureUnit>())
                .FirstOrDefault(unit => string.Equals(unit.NameLocal, recognizedUnit, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only the seven columns added here are shown; the field strings must match
        /// BatchProductCreationRow property names for binding to work.
        /// </summary>
        private static void ConfigureGrid(GridView view, DevExpress.XtraGrid.GridControl grid, ProductCreationOptions options)
        {
            view.OptionsBehavior.AutoPopulateColumns = false;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ShowIndicator = false;
            // Opens the cell editor on the first mouse press, so checkbox and combo cells respond
            // to a single click.
            view.OptionsBehavior.EditorShowMode = DevExpress.Utils.EditorShowMode.MouseDown;

            var groupEditor = new RepositoryItemComboBox { TextEditStyle = TextEditStyles.Standard };
            foreach (ProductGroup group in options.Groups)
            {
                groupEditor.Items.Add(group);
            }
            var unitEditor = new RepositoryItemComboBox { TextEditStyle = TextEditStyles.Standard };
            foreach (MeasureUnit unit in options.Units)
            {
                unitEditor.Items.Add(unit);
            }
            var typeEditor = new RepositoryItemComboBox { TextEditStyle = TextEditStyles.Standard };
            foreach (ProductType type in options.Types)
            {
                typeEditor.Items.Add(type);
            }

            grid.RepositoryItems.Add(groupEditor);
            grid.RepositoryItems.Add(unitEditor);
            grid.RepositoryItems.Add(typeEditor);

            // Source line number and source name are read-only because they come from the parsed
            // line; the rest are user-editable.
            AddColumn(view, "Selected", Strings.Get("BatchCreate_ColSelect"), 70, editable: true);
            AddColumn(view, "SourceLineNumber", Strings.Get("Common_ColNumber"), 45, editable: false);
            AddColumn(view, "SourceName", Strings.Get("Common_ColSourceName"), 300, editable: false);
            AddColumn(view, "ProductName", Strings.Get("Common_ColSyrveName"), 300, editable: true);
            AddColumn(view, "Group", Strings.Get("Common_ColGroup"), 190, editable: true).ColumnEdit = groupEditor;
            AddColumn(view, "Unit", Strings.Get("Common_ColUnit"), 130, editable: true).ColumnEdit = unitEditor;
            AddColumn(view, "Type", Strings.Get("Common_ColType"), 110, editable: true).ColumnEdit = typeEditor;
        }

        private static DevExpress.XtraGrid.Columns.GridColumn AddColumn(GridView view, string field, string caption, int width, bool editable)
        {
            var column = view.Columns.AddField(field);
            column.Caption = caption;
            column.Width = width;
            column.Visible = true;
            column.OptionsColumn.AllowEdit = editable;
            return column;
        }

        /// <summary>
        /// Needs at least one ticked row and at least one combo set to something other than the
        /// do-not-change entry; each non-null choice overwrites that field on every ticked row, for
        /// example choosing only a unit leaves groups and types untouched.
        /// </summary>
        private void ApplyDefaults()
        {
            var rows = SelectedRows;
            if (rows.Count == 0)
            {
                MessageBox.Show(this, Strings.Get("BatchCreate_NoRowsSelectedForDefaults"), "Invoice AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var group = _defaultGroup.SelectedItem as ProductGroup;
            var unit = _defaultUnit.SelectedItem as MeasureUnit;
            var type = _defaultType.SelectedItem as ProductType;
            if (group == null && unit == null && type == null)
            {
                MessageBox.Show(this, Strings.Get("BatchCreate_NoDefaultChosen"), "Invoice AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            foreach (BatchProductCreationRow row in rows)
            {
                if (group != null)
                {
                    row.Group = group;
                }
                if (unit != null)
                {
                    row.Unit = unit;
                }
                if (type != null)
                {
                    row.Type = type;
                }
            }
            _rows.ResetBindings();
        }

        /// <summary>
        /// Ticks or unticks every row, including ones hidden by grid filtering.
        /// </summary>
        private void SetSelected(bool value)
        {
            foreach (BatchProductCreationRow row in _rows)
            {
                row.Selected = value;
            }
            _rows.ResetBindings();
        }

        /// <summary>
        /// A row counts as incomplete when its name is blank or whitespace or any of group, unit or
        /// type is null; the message reports how many, e.g. 3 ticked rows with one missing a group
        /// reports 1.
        /// </summary>
        private void Confirm()
        {
            var rows = SelectedRows;
            if (rows.Count == 0)
            {
                MessageBox.Show(this, Strings.Get("BatchCreate_NoRowsSelectedForCreate"), "Invoice AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var incomplete = rows.Where(row => string.IsNullOrWhiteSpace(row.ProductName)
                || row.Group == null
                || row.Unit == null
                || row.Type == null).ToList();
            if (incomplete.Count > 0)
            {
                MessageBox.Show(this, Strings.Format("BatchCreate_IncompleteRows", incomplete.Count), Strings.Get("BatchCreate_CheckProductsTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Setting DialogResult closes the modal form and returns OK to the caller.
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>
    /// One editable grid row backed by a parsed invoice line; group starts null, so each row needs
    /// a group before Confirm accepts it.
    /// </summary>
    internal sealed class BatchProductCreationRow
    {
        public BatchProductCreationRow(ParsedLine source, MeasureUnit unit, ProductType type)
        {
            Source = source ?? throw new ArgumentNullException("source");
            Selected = true;
            // Defaults the editable name to the recognized name, using an empty string when that
            // is null so the name cell is never null.
            ProductName = source.Name ?? string.Empty;
            Unit = unit;
            Type = type;
        }

        public ParsedLine Source { get; }
        public bool Selected { get; set; }
        /// <summary>
        /// Read straight from the source line, so these two columns always show the recognized
        /// values even after ProductName is edited.
        /// </summary>
        public int? SourceLineNumber => Source.SourceLineNumber;
        public string SourceName => Source.Name;
        public string ProductName { get; set; }
        public ProductGroup Group { get; set; }
        public MeasureUnit Unit { get; set; }
        public ProductType Type { get; set; }
    }
}
