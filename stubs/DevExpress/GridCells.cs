// Stand-in for the UI control library's grid cell editors: the DataGridView cells and the combo cell editor behind GridView.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;

namespace DevExpress.XtraGrid.Views.Grid
{
    internal static class GridValues
    {
        /// <summary>
        /// In this stub the cell's DataGridView is cast to GridControl, so the grid control here
        /// derives from the WinForms DataGridView. DevExpress's GridControl is not built on
        /// DataGridView.
        /// </summary>
        public static GridView ViewOf(DataGridViewCell cell) => (cell.DataGridView as GridControl)?.View;

        public static RepositoryItemComboBox ComboOf(DataGridViewCell cell) =>
            (cell.OwningColumn?.Tag as GridColumn)?.ColumnEdit as RepositoryItemComboBox;

        /// <summary>
        /// Turns an edited text into a value of the column's type: a listed object whose text it is,
        /// the text itself for a text column, a number read in the current culture, or null when empty.
        /// </summary>
        public static object Parse(object formattedValue, Type valueType, RepositoryItemComboBox combo)
        {
            var text = formattedValue as string ?? Convert.ToString(formattedValue, CultureInfo.CurrentCulture) ?? "";
            var type = valueType == null ? typeof(string) : Nullable.GetUnderlyingType(valueType) ?? valueType;
            var listed = combo?.Items.ToArray().FirstOrDefault(item => item != null && !(item is string) && type.IsInstanceOfType(item) && item.ToString() == text);
            if (listed != null) return listed;
            if (type == typeof(string) || type == typeof(object)) return text;
            if (text.Trim().Length == 0) return null;
            if (type == typeof(decimal) || type == typeof(int) || type == typeof(long) || type == typeof(double) || type == typeof(float))
                return Convert.ChangeType(decimal.Parse(text, NumberStyles.Number, CultureInfo.CurrentCulture), type, CultureInfo.CurrentCulture);
            var converter = TypeDescriptor.GetConverter(type);
            return converter.CanConvertFrom(typeof(string)) ? converter.ConvertFromString(null, CultureInfo.CurrentCulture, text) : null;
        }
    }

    /// <summary>A check box cell that writes its value on the click or key that toggles it.</summary>
    internal sealed class GridCheckCell : DataGridViewCheckBoxCell
    {
        protected override void OnContentClick(DataGridViewCellEventArgs e)
        {
            base.OnContentClick(e);
            // Ending the edit on the click writes the toggled value to the cell at once. A check
            // editor in a DevExpress grid keeps its value in the editor until the editor closes,
            // unless code posts it, for example with PostEditor.
            if (!ReadOnly) DataGridView?.EndEdit();
        }

        protected override void OnKeyUp(KeyEventArgs e, int rowIndex)
        {
            base.OnKeyUp(e, rowIndex);
            if (e.KeyCode == Keys.Space && !ReadOnly) DataGridView?.EndEdit();
        }

        public override object ParseFormattedValue(object formattedValue, DataGridViewCellStyle cellStyle,
            TypeConverter formattedValueTypeConverter, TypeConverter valueTypeConverter) =>
            formattedValue is CheckState state ? state == CheckState.Checked : formattedValue is bool check && check;

        protected override bool SetValue(int rowIndex, object value) =>
            GridValues.ViewOf(this)?.Push(this, rowIndex, value, written => base.SetValue(rowIndex, written)) ?? base.SetValue(rowIndex, value);
    }

    /// <summary>
    /// A cell shown as text and edited in a text box, or in a combo box filled from the column's
    /// combo editor once one is assigned.
    /// </summary>
    internal sealed class GridTextCell : DataGridViewCell
    {
        public override Type EditType => GridValues.ComboOf(this) != null ? typeof(GridComboEditor) : typeof(DataGridViewTextBoxEditingControl);

        public override Type FormattedValueType => typeof(string);

        public override void InitializeEditingControl(int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
        {
            base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
            var text = initialFormattedValue as string ?? "";
            // The items are read now, after ShowingEditor, whose handler may have rebuilt them.
            if (DataGridView.EditingControl is GridComboEditor combo) combo.Load(GridValues.ComboOf(this), text);
            else DataGridView.EditingControl.Text = text;
        }

        public override bool KeyEntersEditMode(KeyEventArgs e) =>
            !e.Control && !e.Alt && (e.KeyCode == Keys.Space || e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.Z
                || e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.Divide || e.KeyCode >= Keys.OemSemicolon && e.KeyCode <= Keys.OemBackslash);

        public override object ParseFormattedValue(object formattedValue, DataGridViewCellStyle cellStyle,
            TypeConverter formattedValueTypeConverter, TypeConverter valueTypeConverter) =>
            GridValues.Parse(formattedValue, (OwningColumn?.Tag as GridColumn)?.Property?.PropertyType, GridValues.ComboOf(this));

        protected override bool SetValue(int rowIndex, object value) =>
            GridValues.ViewOf(this)?.Push(this, rowIndex, value, written => base.SetValue(rowIndex, written)) ?? base.SetValue(rowIndex, value);

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex,
            DataGridViewElementStates cellState, object value, object formattedValue, string errorText,
            DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            var selected = (cellState & DataGridViewElementStates.Selected) != 0;
            using (var back = new SolidBrush(selected ? cellStyle.SelectionBackColor : cellStyle.BackColor))
                graphics.FillRectangle(back, cellBounds);
            PaintBorder(graphics, clipBounds, cellBounds, cellStyle, advancedBorderStyle);
            var textBounds = new Rectangle(cellBounds.X + 2, cellBounds.Y, cellBounds.Width - 5, cellBounds.Height - 1);
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            if (cellStyle.Alignment == DataGridViewContentAlignment.MiddleRight) flags |= TextFormatFlags.Right;
            TextRenderer.DrawText(graphics, formattedValue as string, cellStyle.Font, textBounds,
                selected ? cellStyle.SelectionForeColor : cellStyle.ForeColor, flags);
        }
    }

    /// <summary>
    /// The combo box a combo cell is edited in. Typed text is kept (free text allowed with the
    /// Standard style); an item picked from the list is written to the cell at once.
    /// </summary>
    internal sealed class GridComboEditor : ComboBox, IDataGridViewEditingControl
    {
        private bool _loading;

        public DataGridView EditingControlDataGridView { get; set; }

        public object EditingControlFormattedValue
        {
            get => Text;
            set
            {
                if (!(value is string text)) return;
                _loading = true;
                try { Text = text; }
                finally { _loading = false; }
            }
        }

        public int EditingControlRowIndex { get; set; }

        public bool EditingControlValueChanged { get; set; }

        public Cursor EditingPanelCursor => Cursors.Default;

        public bool RepositionEditingControlOnValueChange => false;

        internal void Load(RepositoryItemComboBox editor, string text)
        {
            _loading = true;
            try
            {
                DropDownStyle = editor == null || editor.TextEditStyle == TextEditStyles.Standard ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
                Items.Clear();
                if (editor != null) Items.AddRange(editor.Items.ToArray().Where(item => item != null).ToArray());
                var index = FindStringExact(text);
                SelectedIndex = index;
                if (index < 0 && DropDownStyle == ComboBoxStyle.DropDown) Text = text;
            }
            finally
            {
                _loading = false;
            }
            EditingControlValueChanged = false;
        }

        public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
        {
            Font = dataGridViewCellStyle.Font;
        }

        public bool EditingControlWantsInputKey(Keys keyData, bool dataGridViewWantsInputKey)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.Enter:
                    return DroppedDown;
                case Keys.Left:
                case Keys.Right:
                case Keys.Home:
                case Keys.End:
                    return DropDownStyle != ComboBoxStyle.DropDownList;
                default:
                    return !dataGridViewWantsInputKey;
            }
        }

        public object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context) => Text;

        public void PrepareEditingControlForEdit(bool selectAll)
        {
            if (selectAll && DropDownStyle != ComboBoxStyle.DropDownList) SelectAll();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            MarkChanged();
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            MarkChanged();
        }

        protected override void OnSelectionChangeCommitted(EventArgs e)
        {
            base.OnSelectionChangeCommitted(e);
            MarkChanged();
            var grid = EditingControlDataGridView;
            // This stub writes a picked item to the cell by ending the edit just after the pick.
            // In a DevExpress grid, a combo editor keeps the pick in the editor until it closes or
            // PostEditor is called.
            if (grid != null && grid.IsHandleCreated)
                grid.BeginInvoke(new MethodInvoker(() => { if (grid.IsCurrentCellInEditMode) grid.EndEdit(); }));
        }

        private void MarkChanged()
        {
            if (_loading || EditingControlDataGridView == null) return;
            EditingControlValueChanged = true;
            EditingControlDataGridView.NotifyCurrentCellDirty(true);
        }
    }
}
