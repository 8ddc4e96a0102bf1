// Stand-in for the UI control library's editor settings (DevExpress.XtraEditors.Controls and .Repository).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace DevExpress.XtraEditors.Controls
{
    public enum TextEditStyles { Standard, HideTextEditor, DisableTextEditor }

    public enum CheckStyles { Standard = 0, Radio }

    public delegate void ChangingEventHandler(object sender, ChangingEventArgs e);

    public class ChangingEventArgs : CancelEventArgs
    {
        public ChangingEventArgs(object oldValue, object newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OldValue { get; }

        public object NewValue { get; }
    }

    /// <summary>
    /// The items of a combo editor. A combo box that shows them hears of each change through
    /// Added and Cleared.
    /// </summary>
    public class ComboBoxItemCollection
    {
        private readonly List<object> _items = new List<object>();

        internal event Action<object> Added;

        internal event Action Cleared;

        public int Count => _items.Count;

        public object this[int index] => _items[index];

        public int Add(object item)
        {
            _items.Add(item);
            Added?.Invoke(item);
            return _items.Count - 1;
        }

        public void Clear()
        {
            _items.Clear();
            Cleared?.Invoke();
        }

        public int IndexOf(object item) => _items.IndexOf(item);

        public bool Contains(object item) => _items.Contains(item);

        internal object[] ToArray() => _items.ToArray();
    }
}

namespace DevExpress.XtraEditors.Repository
{
    using DevExpress.XtraEditors.Controls;

    public abstract class RepositoryItem
    {
    }

    /// <summary>
    /// Combo editor settings: standing alone it serves grid cells; as a ComboBoxEdit's Properties it
    /// drives that combo box.
    /// </summary>
    public class RepositoryItemComboBox : RepositoryItem
    {
        private readonly ComboBoxEdit _owner;
        private TextEditStyles _textEditStyle;

        public RepositoryItemComboBox()
        {
        }

        internal RepositoryItemComboBox(ComboBoxEdit owner)
        {
            _owner = owner;
        }

        public TextEditStyles TextEditStyle
        {
            get => _textEditStyle;
            set { _textEditStyle = value; _owner?.ApplyTextEditStyle(value); }
        }

        public ComboBoxItemCollection Items { get; } = new ComboBoxItemCollection();
    }

    public class RepositoryItemTextEdit : RepositoryItem
    {
        private readonly TextBox _owner;

        internal RepositoryItemTextEdit(TextBox owner)
        {
            _owner = owner;
        }

        public bool ReadOnly { get => _owner.ReadOnly; set => _owner.ReadOnly = value; }

        public char PasswordChar { get => _owner.PasswordChar; set => _owner.PasswordChar = value; }

        /// <summary>Kept as given; the WinForms text box under Mono has no cue text to show it in.</summary>
        public string NullValuePrompt { get; set; }

        public bool NullValuePromptShowForEmptyValue { get; set; }
    }

    public class RepositoryItemMemoEdit : RepositoryItemTextEdit
    {
        private readonly TextBox _owner;

        internal RepositoryItemMemoEdit(TextBox owner) : base(owner)
        {
            _owner = owner;
        }

        public bool WordWrap { get => _owner.WordWrap; set => _owner.WordWrap = value; }

        public int MaxLength { get => _owner.MaxLength; set => _owner.MaxLength = value; }
    }

    public class RepositoryItemCheckEdit : RepositoryItem
    {
        private readonly CheckBox _owner;

        internal RepositoryItemCheckEdit(CheckBox owner)
        {
            _owner = owner;
        }

        public string Caption { get => _owner.Text; set => _owner.Text = value; }

        /// <summary>Look of the box only; it changes nothing in behaviour.</summary>
        public CheckStyles CheckStyle { get; set; }

        /// <summary>Check edits of one parent with the same index (0 or more) exclude each other; -1 is no group.</summary>
        public int RadioGroupIndex { get; set; } = -1;
    }

    public class RepositoryItemSpinEdit : RepositoryItem
    {
        private readonly NumericUpDown _owner;

        internal RepositoryItemSpinEdit(NumericUpDown owner)
        {
            _owner = owner;
        }

        public bool IsFloatValue { get => _owner.DecimalPlaces > 0; set => _owner.DecimalPlaces = value ? 2 : 0; }

        public decimal MinValue { get => _owner.Minimum; set => _owner.Minimum = value; }

        public decimal MaxValue { get => _owner.Maximum; set => _owner.Maximum = value; }
    }

    /// <summary>The editors registered with a grid.</summary>
    public class RepositoryItemCollection
    {
        private readonly List<RepositoryItem> _items = new List<RepositoryItem>();

        public void Add(RepositoryItem item) => _items.Add(item);

        public void AddRange(RepositoryItem[] items) => _items.AddRange(items);
    }
}
