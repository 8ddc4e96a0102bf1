// Stand-in for the UI control library's grid (DevExpress.XtraGrid.*): a GridView façade over a DataGridView bound to a list of plain objects.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraGrid
{
    /// <summary>
    /// The grid control: a DataGridView that binds on its own (no parent form needed), never makes
    /// columns by itself and has no placeholder row for new items.
    /// </summary>
    public class GridControl : DataGridView
    {
        public GridControl()
        {
            AutoGenerateColumns = false;
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            BindingContext = new BindingContext();
            DefaultCellStyle.DataSourceNullValue = null;
        }

        public GridView MainView { get; set; }

        public RepositoryItemCollection RepositoryItems { get; } = new RepositoryItemCollection();

        internal GridView View { get; set; }
    }
}

namespace DevExpress.XtraGrid.Views.Grid.ViewInfo
{
    /// <summary>Only gives the namespace a type.</summary>
    public class GridHitInfo
    {
    }
}

namespace DevExpress.XtraGrid.Views.Base
{
    public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);

    public class CellValueChangedEventArgs : EventArgs
    {
        public CellValueChangedEventArgs(int rowHandle, GridColumn column, object value)
        {
            RowHandle = rowHandle;
            Column = column;
            Value = value;
        }

        public int RowHandle { get; }

        public GridColumn Column { get; }

        public object Value { get; }
    }

    public delegate void FocusedRowChangedEventHandler(object sender, FocusedRowChangedEventArgs e);

    public class FocusedRowChangedEventArgs : EventArgs
    {
        public FocusedRowChangedEventArgs(int prevFocusedRowHandle, int focusedRowHandle)
        {
            PrevFocusedRowHandle = prevFocusedRowHandle;
            FocusedRowHandle = focusedRowHandle;
        }

        public int PrevFocusedRowHandle { get; }

        public int FocusedRowHandle { get; }
    }

    public class GridCell
    {
        public GridCell(int rowHandle, GridColumn column)
        {
            RowHandle = rowHandle;
            Column = column;
        }

        public int RowHandle { get; }

        public GridColumn Column { get; }
    }
}

namespace DevExpress.XtraGrid.Columns
{
    /// <summary>
    /// A column made for one field of the list items: a check box column for a bool field, a text
    /// column otherwise. Its settings are applied to the DataGridView column.
    /// </summary>
    public class GridColumn
    {
        private readonly PropertyDescriptor _property;
        private string _caption;
        private int _width = 75;
        private int _minWidth = 20;
        private bool _visible;
        private string _toolTip = "";

        internal GridColumn(string fieldName, PropertyDescriptor property)
        {
            FieldName = fieldName;
            _property = property;
            OptionsColumn = new OptionsColumn(() => { ApplyEditing(); ApplyWidthMode(); });
            DisplayFormat = new FormatInfo(format => Column.DefaultCellStyle.Format = format);
            Column = new DataGridViewColumn(IsBool(property) ? (DataGridViewCell)new GridCheckCell() : new GridTextCell())
            {
                Name = fieldName,
                HeaderText = fieldName,
                Tag = this,
                Visible = false,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            // A field the items lack stays an empty, read-only column.
            if (property != null)
            {
                Column.DataPropertyName = fieldName;
                Column.ValueType = property.PropertyType;
            }
            // Numbers stand to the right, as in the grid this stands for.
            if (IsNumber(property)) Column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            ApplyWidth();
            ApplyEditing();
        }

        public string FieldName { get; }

        public string Caption { get => _caption ?? FieldName; set { _caption = value; Column.HeaderText = Caption; } }

        public int Width { get => _width; set { _width = value; ApplyWidth(); } }

        public int MinWidth { get => _minWidth; set { _minWidth = value; ApplyWidth(); } }

        public bool Visible { get => _visible; set { _visible = value; Column.Visible = value; } }

        /// <summary>Position among the shown columns; -1 hides the column.</summary>
        public int VisibleIndex
        {
            set
            {
                Visible = value >= 0;
                var grid = Column.DataGridView;
                if (value >= 0 && grid != null) Column.DisplayIndex = Math.Min(value, grid.Columns.Count - 1);
            }
        }

        public string ToolTip { get => _toolTip; set { _toolTip = value ?? ""; Column.ToolTipText = _toolTip; } }

        public OptionsColumn OptionsColumn { get; }

        public FormatInfo DisplayFormat { get; }

        /// <summary>A combo editor here makes the cells edit in a combo box, read when each editor opens.</summary>
        public RepositoryItem ColumnEdit { get; set; }

        internal DataGridViewColumn Column { get; }

        internal PropertyDescriptor Property => _property;

        private static bool IsBool(PropertyDescriptor property) =>
            property != null && (Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType) == typeof(bool);

        private static bool IsNumber(PropertyDescriptor property)
        {
            var type = property == null ? null : Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            return type == typeof(decimal) || type == typeof(int) || type == typeof(long) || type == typeof(double) || type == typeof(float);
        }

        private void ApplyWidth()
        {
            Column.MinimumWidth = Math.Max(2, _minWidth);
            Column.Width = Math.Max(Column.MinimumWidth, _width);
            Column.FillWeight = Math.Max(1, _width);
        }

        /// <summary>Read-only unless AllowEdit and the item's property can be written.</summary>
        private void ApplyEditing() => Column.ReadOnly = !OptionsColumn.AllowEdit || _property == null || _property.IsReadOnly;

        private void ApplyWidthMode()
        {
            Column.AutoSizeMode = OptionsColumn.FixedWidth ? DataGridViewAutoSizeColumnMode.None : DataGridViewAutoSizeColumnMode.NotSet;
            Column.Resizable = OptionsColumn.FixedWidth ? DataGridViewTriState.False : DataGridViewTriState.NotSet;
        }
    }

    public class OptionsColumn
    {
        private readonly Action _changed;
        private bool _allowEdit = true;
        private bool _fixedWidth;

        internal OptionsColumn(Action changed)
        {
            _changed = changed;
        }

        public bool AllowEdit { get => _allowEdit; set { _allowEdit = value; _changed(); } }

        public bool FixedWidth { get => _fixedWidth; set { _fixedWidth = value; _changed(); } }
    }

    public class GridColumnCollection
    {
        private readonly GridView _view;
        private readonly List<GridColumn> _columns = new List<GridColumn>();

        internal GridColumnCollection(GridView view)
        {
            _view = view;
        }

        /// <summary>The column of that field, or null when there is none.</summary>
        public GridColumn this[string fieldName] => _columns.FirstOrDefault(column => column.FieldName == fieldName);

        public GridColumn AddField(string fieldName)
        {
            var column = new GridColumn(fieldName, _view.FindProperty(fieldName));
            _columns.Add(column);
            _view.Grid.Columns.Add(column.Column);
            _view.EnsureRows();
            return column;
        }

        internal IReadOnlyList<GridColumn> All => _columns;
    }
}

namespace DevExpress.XtraGrid.Views.Grid
{
    public enum GridMultiSelectMode { RowSelect, CellSelect }

    public delegate void RowStyleEventHandler(object sender, RowStyleEventArgs e);

    public class RowStyleEventArgs : EventArgs
    {
        public RowStyleEventArgs(int rowHandle, AppearanceObject appearance)
        {
            RowHandle = rowHandle;
            Appearance = appearance;
        }

        public int RowHandle { get; }

        public AppearanceObject Appearance { get; }
    }

    public class GridOptionsBehavior
    {
        private readonly DataGridView _grid;
        private EditorShowMode _editorShowMode;

        internal GridOptionsBehavior(DataGridView grid)
        {
            _grid = grid;
        }

        public bool AutoPopulateColumns { get => _grid.AutoGenerateColumns; set => _grid.AutoGenerateColumns = value; }

        public bool Editable
        {
            get => !_grid.ReadOnly;
            set { if (_grid.ReadOnly == value) _grid.ReadOnly = !value; }
        }

        /// <summary>MouseDown opens the editor as soon as a cell is entered; otherwise a click on the current cell, a key or F2 does.</summary>
        public EditorShowMode EditorShowMode
        {
            get => _editorShowMode;
            set
            {
                _editorShowMode = value;
                _grid.EditMode = value == EditorShowMode.MouseDown ? DataGridViewEditMode.EditOnEnter : DataGridViewEditMode.EditOnKeystrokeOrF2;
            }
        }
    }

    public class GridOptionsView
    {
        private readonly DataGridView _grid;
        private DefaultBoolean _columnHeaderAutoHeight = DefaultBoolean.Default;

        internal GridOptionsView(DataGridView grid)
        {
            _grid = grid;
        }

        /// <summary>There is no group panel; the setting is kept only.</summary>
        public bool ShowGroupPanel { get; set; }

        public bool ColumnAutoWidth
        {
            get => _grid.AutoSizeColumnsMode == DataGridViewAutoSizeColumnsMode.Fill;
            set => _grid.AutoSizeColumnsMode = value ? DataGridViewAutoSizeColumnsMode.Fill : DataGridViewAutoSizeColumnsMode.None;
        }

        public DefaultBoolean ColumnHeaderAutoHeight
        {
            get => _columnHeaderAutoHeight;
            set
            {
                _columnHeaderAutoHeight = value;
                var auto = value == DefaultBoolean.True;
                _grid.ColumnHeadersDefaultCellStyle.WrapMode = auto ? DataGridViewTriState.True : DataGridViewTriState.NotSet;
                _grid.ColumnHeadersHeightSizeMode = auto ? DataGridViewColumnHeadersHeightSizeMode.AutoSize : DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            }
        }

        public bool ShowIndicator { get => _grid.RowHeadersVisible; set => _grid.RowHeadersVisible = value; }
    }

    public class GridOptionsSelection
    {
        private readonly DataGridView _grid;

        internal GridOptionsSelection(DataGridView grid)
        {
            _grid = grid;
        }

        /// <summary>The focused cell looks like any selected cell; the setting is kept only.</summary>
        public bool EnableAppearanceFocusedCell { get; set; } = true;

        public bool MultiSelect { get => _grid.MultiSelect; set => _grid.MultiSelect = value; }

        public GridMultiSelectMode MultiSelectMode
        {
            get => _grid.SelectionMode == DataGridViewSelectionMode.FullRowSelect ? GridMultiSelectMode.RowSelect : GridMultiSelectMode.CellSelect;
            set => _grid.SelectionMode = value == GridMultiSelectMode.RowSelect ? DataGridViewSelectionMode.FullRowSelect : DataGridViewSelectionMode.CellSelect;
        }
    }

    public class GridOptionsClipboard
    {
        private readonly DataGridView _grid;
        private DefaultBoolean _allowCopy = DefaultBoolean.Default;

        internal GridOptionsClipboard(DataGridView grid)
        {
            _grid = grid;
        }

        public DefaultBoolean AllowCopy
        {
            get => _allowCopy;
            set
            {
                _allowCopy = value;
                if (value != DefaultBoolean.Default)
                    _grid.ClipboardCopyMode = value == DefaultBoolean.True ? DataGridViewClipboardCopyMode.EnableWithoutHeaderText : DataGridViewClipboardCopyMode.Disable;
            }
        }
    }

    /// <summary>
    /// The view of a GridControl. Row handles are the grid's row indexes (0..RowCount-1); the events
    /// are raised with this view as sender.
    /// </summary>
    public class GridView
    {
        private int _focusedRow = -1;
        private int _quietSelection;
        private int _pushing;
        private bool _pressedCurrentCell;
        private Form _customization;

        public GridView(GridControl grid)
        {
            Grid = grid;
            grid.View = this;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            OptionsBehavior = new GridOptionsBehavior(grid);
            OptionsView = new GridOptionsView(grid);
            OptionsSelection = new GridOptionsSelection(grid);
            OptionsClipboard = new GridOptionsClipboard(grid);
            Columns = new GridColumnCollection(this);
            grid.CellBeginEdit += (s, e) =>
            {
                var args = new CancelEventArgs();
                ShowingEditor?.Invoke(this, args);
                e.Cancel = args.Cancel;
            };
            // With MouseDownFocused a press on the cell that is already current opens its editor.
            grid.MouseDown += (s, e) =>
            {
                var hit = grid.HitTest(e.X, e.Y);
                _pressedCurrentCell = e.Button == MouseButtons.Left && Control.ModifierKeys == Keys.None && !grid.IsCurrentCellInEditMode
                    && hit.Type == DataGridViewHitTestType.Cell && grid.CurrentCell != null && !(grid.CurrentCell is GridCheckCell)
                    && grid.CurrentCell.RowIndex == hit.RowIndex && grid.CurrentCell.ColumnIndex == hit.ColumnIndex;
            };
            grid.CellMouseUp += (s, e) =>
            {
                if (_pressedCurrentCell && OptionsBehavior.EditorShowMode == EditorShowMode.MouseDownFocused && !grid.IsCurrentCellInEditMode)
                    grid.BeginEdit(true);
                _pressedCurrentCell = false;
            };
            grid.CurrentCellChanged += (s, e) => CheckFocusedRow();
            grid.SelectionChanged += (s, e) =>
            {
                if (_quietSelection == 0) SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
            };
            grid.CellFormatting += OnCellFormatting;
            // A text that does not read as the column's type keeps the editor open instead of a message box.
            grid.DataError += (s, e) => e.ThrowException = false;
            // Mono leaves a closed editor drawn over its cell, also when the lines under it are
            // replaced; it is hidden, and shown again by the next edit.
            grid.CellEndEdit += (s, e) => HideClosedEditor();
            if (grid.DataSource is IBindingList lines)
                lines.ListChanged += (s, e) => { if (e.ListChangedType == ListChangedType.Reset) HideClosedEditor(); };
        }

        private void HideClosedEditor()
        {
            if (Grid.EditingControl != null && !Grid.IsCurrentCellInEditMode) Grid.EditingControl.Visible = false;
        }

        public event CancelEventHandler ShowingEditor;

        /// <summary>Raised once per committed change, before the value is written to the item.</summary>
        public event CellValueChangedEventHandler CellValueChanging;

        /// <summary>Raised after the value is written, with the value as the item now holds it.</summary>
        public event CellValueChangedEventHandler CellValueChanged;

        public event FocusedRowChangedEventHandler FocusedRowChanged;

        public event SelectionChangedEventHandler SelectionChanged;

        /// <summary>Raised for each data row as it is painted; a back colour set by the handler fills the whole row.</summary>
        public event RowStyleEventHandler RowStyle;

        public GridOptionsBehavior OptionsBehavior { get; }

        public GridOptionsView OptionsView { get; }

        public GridOptionsSelection OptionsSelection { get; }

        public GridOptionsClipboard OptionsClipboard { get; }

        public GridColumnCollection Columns { get; }

        public int RowCount => Grid.Rows.Count;

        /// <summary>Moves the current cell to that row, keeping the current column when it is shown.</summary>
        public int FocusedRowHandle
        {
            get => Grid.CurrentCell?.RowIndex ?? -1;
            set
            {
                if (value < 0 || value >= RowCount) return;
                var column = Grid.CurrentCell?.OwningColumn;
                if (column == null || !column.Visible) column = Grid.Columns.GetFirstColumn(DataGridViewElementStates.Visible);
                if (column == null) return;
                Grid.CurrentCell = Grid[column.Index, value];
                CheckFocusedRow();
            }
        }

        public GridColumn FocusedColumn => Grid.CurrentCell?.OwningColumn?.Tag as GridColumn;

        public bool IsEditing => Grid.IsCurrentCellInEditMode;

        internal GridControl Grid { get; }

        public object GetRow(int rowHandle) =>
            rowHandle >= 0 && rowHandle < Grid.Rows.Count ? Grid.Rows[rowHandle].DataBoundItem : null;

        public object GetFocusedRow() => GetRow(FocusedRowHandle);

        /// <summary>Every selected data cell, by row and then by shown position.</summary>
        public GridCell[] GetSelectedCells() =>
            Grid.SelectedCells.Cast<DataGridViewCell>()
                .Where(cell => cell.RowIndex >= 0 && cell.OwningColumn?.Tag is GridColumn)
                .OrderBy(cell => cell.RowIndex)
                .ThenBy(cell => cell.OwningColumn.DisplayIndex)
                .Select(cell => new GridCell(cell.RowIndex, (GridColumn)cell.OwningColumn.Tag))
                .ToArray();

        public void ClearSelection()
        {
            Quietly(() => Grid.ClearSelection());
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
        }

        public void SelectCell(int rowHandle, GridColumn column)
        {
            var gridColumn = column?.Column;
            if (rowHandle >= 0 && rowHandle < RowCount && gridColumn?.DataGridView == Grid && gridColumn.Visible)
                Quietly(() => Grid[gridColumn.Index, rowHandle].Selected = true);
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
        }

        /// <summary>
        /// Shows the items' current values again. The cells read the items when painted, so this
        /// keeps the current cell and the selection; the rows are rebuilt only when their number no
        /// longer matches the list.
        /// </summary>
        public void RefreshData()
        {
            EnsureRows();
            Grid.Invalidate();
        }

        /// <summary>Ends the open cell editor, writing its value; nothing happens when none is open.</summary>
        public void CloseEditor()
        {
            if (!Grid.IsCurrentCellInEditMode) return;
            if (_pushing == 0)
            {
                Grid.EndEdit();
                return;
            }
            // Called while the grid is writing the edited value: the grid ends that edit itself, and
            // anything left open is closed once the write is over.
            if (Grid.IsHandleCreated)
                Grid.BeginInvoke(new MethodInvoker(() => { if (Grid.IsCurrentCellInEditMode) Grid.EndEdit(); }));
        }

        /// <summary>A small window listing every column with a check box that shows or hides it.</summary>
        public void ShowCustomization()
        {
            if (_customization != null && !_customization.IsDisposed)
            {
                _customization.Activate();
                return;
            }
            var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
            foreach (var column in Columns.All) list.Items.Add(column.Caption, column.Visible);
            list.ItemCheck += (s, e) => Columns.All[e.Index].Visible = e.NewValue == CheckState.Checked;
            var window = _customization = new Form
            {
                Text = "Columns",
                FormBorderStyle = FormBorderStyle.SizableToolWindow,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                Location = Grid.PointToScreen(new Point(8, 8)),
                Size = new Size(240, 320)
            };
            window.Controls.Add(list);
            window.FormClosed += (s, e) => { if (_customization == window) _customization = null; };
            window.Show(Grid.FindForm());
        }

        public void HideCustomization()
        {
            var window = _customization;
            _customization = null;
            window?.Close();
        }

        internal PropertyDescriptor FindProperty(string fieldName) =>
            Grid.DataSource == null ? null : ListBindingHelper.GetListItemProperties(Grid.DataSource).Find(fieldName, false);

        /// <summary>Rebuilds the rows when their number no longer matches the bound list.</summary>
        internal void EnsureRows()
        {
            if (!(Grid.DataSource is System.Collections.IList list) || list.Count == RowCount) return;
            if (_pushing > 0 || Grid.Columns.Count == 0) return;
            if (Grid.IsCurrentCellInEditMode) Grid.EndEdit();
            (Grid.BindingContext[Grid.DataSource] as CurrencyManager)?.Refresh();
        }

        /// <summary>
        /// Writes an edited value through <paramref name="write"/>, with CellValueChanging before and
        /// CellValueChanged after; an unchanged value is written without either.
        /// </summary>
        internal bool Push(DataGridViewCell cell, int rowIndex, object value, Func<object, bool> write)
        {
            var column = cell.OwningColumn?.Tag as GridColumn;
            var item = GetRow(rowIndex);
            if (column?.Property == null || item == null) return write(value);
            var old = column.Property.GetValue(item);
            if (Equals(old, value)) return write(value);
            // An empty text over a missing value is no change.
            if (IsEmpty(old) && IsEmpty(value)) return true;
            _pushing++;
            try
            {
                CellValueChanging?.Invoke(this, new CellValueChangedEventArgs(rowIndex, column, value));
                var written = write(value);
                CellValueChanged?.Invoke(this, new CellValueChangedEventArgs(rowIndex, column, column.Property.GetValue(item)));
                return written;
            }
            finally
            {
                _pushing--;
            }
        }

        private static bool IsEmpty(object value) => value == null || value is string text && text.Length == 0;

        private void CheckFocusedRow()
        {
            var row = Grid.CurrentCell?.RowIndex ?? -1;
            if (row == _focusedRow) return;
            var previous = _focusedRow;
            _focusedRow = row;
            FocusedRowChanged?.Invoke(this, new FocusedRowChangedEventArgs(previous, row));
        }

        private void Quietly(Action change)
        {
            _quietSelection++;
            try { change(); }
            finally { _quietSelection--; }
        }

        private void OnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || RowStyle == null) return;
            var args = new RowStyleEventArgs(e.RowIndex, new AppearanceObject());
            RowStyle(this, args);
            if (!args.Appearance.BackColor.IsEmpty) e.CellStyle.BackColor = args.Appearance.BackColor;
            if (!args.Appearance.ForeColor.IsEmpty) e.CellStyle.ForeColor = args.Appearance.ForeColor;
        }
    }
}
