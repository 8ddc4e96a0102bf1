// Stand-in for the UI control library's editors (DevExpress.XtraEditors) over System.Windows.Forms controls.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    public enum LabelAutoSizeMode { Default, None, Horizontal, Vertical }

    /// <summary>Marker whose assembly version the plug-in reports.</summary>
    public class BaseEdit
    {
    }

    internal static class ToolTipHost
    {
        /// <summary>Gives the control a hover text; the tool tip is made on first use and goes with the control.</summary>
        public static void Set(Control control, ref System.Windows.Forms.ToolTip tip, string text)
        {
            if (tip == null)
            {
                if (string.IsNullOrEmpty(text)) return;
                var created = tip = new System.Windows.Forms.ToolTip();
                control.Disposed += (s, e) => created.Dispose();
            }
            tip.SetToolTip(control, string.IsNullOrEmpty(text) ? null : text);
        }
    }

    /// <summary>
    /// Text box whose EditValueChanged follows every change of its text, typed or set in code, and
    /// never fires for an unchanged text.
    /// </summary>
    public class TextEdit : TextBox
    {
        private readonly RepositoryItemTextEdit _properties;
        private string _lastText = "";

        public TextEdit()
        {
            _properties = CreateProperties();
        }

        public event EventHandler EditValueChanged;

        public RepositoryItemTextEdit Properties => _properties;

        protected virtual RepositoryItemTextEdit CreateProperties() => new RepositoryItemTextEdit(this);

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            if (Text == _lastText) return;
            _lastText = Text;
            OnTextEdited();
        }

        /// <summary>Runs once per real change of the text.</summary>
        protected virtual void OnTextEdited() => RaiseEditValueChanged();

        protected void RaiseEditValueChanged() => EditValueChanged?.Invoke(this, EventArgs.Empty);
    }

    public class MemoEdit : TextEdit
    {
        public MemoEdit()
        {
            Multiline = true;
            AcceptsReturn = true;
            ScrollBars = ScrollBars.Vertical;
        }

        public new RepositoryItemMemoEdit Properties => (RepositoryItemMemoEdit)base.Properties;

        protected override RepositoryItemTextEdit CreateProperties() => new RepositoryItemMemoEdit(this);
    }

    /// <summary>A date typed or set as a nullable value; an empty or unreadable text holds no date.</summary>
    public class DateEdit : TextEdit
    {
        private DateTime? _value;
        private bool _showingValue;

        public object EditValue
        {
            get => _value;
            set
            {
                var date = value as DateTime?;
                _showingValue = true;
                try { Text = date?.ToString("d", CultureInfo.CurrentCulture) ?? ""; }
                finally { _showingValue = false; }
                Store(date);
            }
        }

        /// <summary>DateTime.MinValue while no date is held.</summary>
        public DateTime DateTime => _value ?? DateTime.MinValue;

        protected override void OnTextEdited()
        {
            if (_showingValue) return;
            var text = Text.Trim();
            if (text.Length == 0) Store(null);
            else if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date)) Store(date);
        }

        private void Store(DateTime? date)
        {
            if (date == _value) return;
            _value = date;
            RaiseEditValueChanged();
        }
    }

    /// <summary>
    /// Combo box over Properties.Items. EditValueChanged fires once per change of the chosen item or
    /// typed text, from the user or from code, and never while the items are being changed.
    /// </summary>
    public class ComboBoxEdit : ComboBox
    {
        private int _quiet;
        private object _lastValue;

        public ComboBoxEdit()
        {
            Properties = new RepositoryItemComboBox(this);
            // Changing the items fires no EditValueChanged; the value they leave is taken as is.
            Properties.Items.Added += item => { Quietly(() => Items.Add(item)); _lastValue = CurrentValue(); };
            Properties.Items.Cleared += () => { Quietly(() => Items.Clear()); _lastValue = CurrentValue(); };
        }

        public event EventHandler EditValueChanged;

        public RepositoryItemComboBox Properties { get; }

        /// <summary>The index of the shown item; -1 when nothing is chosen or the typed text is no item's.</summary>
        public new int SelectedIndex
        {
            get
            {
                var index = base.SelectedIndex;
                return index >= 0 && GetItemText(base.SelectedItem) == Text ? index : -1;
            }
            set
            {
                Quietly(() =>
                {
                    base.SelectedIndex = value;
                    if (value < 0)
                    {
                        // A drop-down style combo can keep its text after one reset.
                        base.SelectedIndex = -1;
                        if (DropDownStyle != ComboBoxStyle.DropDownList) Text = "";
                    }
                });
                NotifyIfChanged();
            }
        }

        public new object SelectedItem
        {
            get
            {
                var index = SelectedIndex;
                return index >= 0 ? Items[index] : null;
            }
        }

        internal void ApplyTextEditStyle(TextEditStyles style)
        {
            Quietly(() => DropDownStyle = style == TextEditStyles.Standard ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList);
            _lastValue = CurrentValue();
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            NotifyIfChanged();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            NotifyIfChanged();
        }

        private object CurrentValue()
        {
            var item = SelectedItem;
            if (item != null) return item;
            return DropDownStyle == ComboBoxStyle.DropDownList || Text.Length == 0 ? null : Text;
        }

        private void Quietly(Action change)
        {
            _quiet++;
            try { change(); }
            finally { _quiet--; }
        }

        private void NotifyIfChanged()
        {
            if (_quiet > 0) return;
            var value = CurrentValue();
            if (Equals(value, _lastValue)) return;
            _lastValue = value;
            EditValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Number box that clamps a value out of range instead of throwing.</summary>
    public class SpinEdit : NumericUpDown
    {
        public SpinEdit()
        {
            Properties = new RepositoryItemSpinEdit(this);
        }

        public RepositoryItemSpinEdit Properties { get; }

        public new decimal Value
        {
            get => base.Value;
            set => base.Value = Math.Min(Maximum, Math.Max(Minimum, value));
        }
    }

    /// <summary>
    /// Check box: a user toggle first asks EditValueChanging (which may cancel it); with a
    /// RadioGroupIndex, checking one clears the others of the group in the same parent.
    /// </summary>
    public class CheckEdit : CheckBox
    {
        private System.Windows.Forms.ToolTip _toolTip;

        public CheckEdit()
        {
            AutoCheck = false;
            Properties = new RepositoryItemCheckEdit(this);
        }

        public event ChangingEventHandler EditValueChanging;

        public RepositoryItemCheckEdit Properties { get; }

        public string ToolTip { set => ToolTipHost.Set(this, ref _toolTip, value); }

        protected override void OnClick(EventArgs e)
        {
            var inGroup = Properties.RadioGroupIndex >= 0;
            // A checked option of a group stays checked when clicked again.
            if (!(inGroup && Checked))
            {
                var args = new ChangingEventArgs(Checked, !Checked);
                EditValueChanging?.Invoke(this, args);
                if (!args.Cancel) Checked = !Checked;
            }
            base.OnClick(e);
        }

        protected override void OnCheckedChanged(EventArgs e)
        {
            var group = Properties.RadioGroupIndex;
            if (Checked && group >= 0 && Parent != null)
            {
                foreach (var other in Parent.Controls.OfType<CheckEdit>().Where(item => item != this && item.Checked && item.Properties.RadioGroupIndex == group).ToList())
                    other.Checked = false;
            }
            base.OnCheckedChanged(e);
        }
    }

    /// <summary>
    /// Toggle button: buttons of one parent with the same GroupIndex exclude each other; without
    /// AllowAllUnchecked the checked one cannot be clicked off.
    /// </summary>
    public class CheckButton : CheckBox
    {
        public CheckButton()
        {
            AutoCheck = false;
            Appearance = System.Windows.Forms.Appearance.Button;
            TextAlign = ContentAlignment.MiddleCenter;
        }

        public int GroupIndex { get; set; } = -1;

        public bool AllowAllUnchecked { get; set; }

        protected override void OnClick(EventArgs e)
        {
            if (!(Checked && GroupIndex >= 0 && !AllowAllUnchecked)) Checked = !Checked;
            base.OnClick(e);
        }

        protected override void OnCheckedChanged(EventArgs e)
        {
            if (Checked && GroupIndex >= 0 && Parent != null)
            {
                foreach (var other in Parent.Controls.OfType<CheckButton>().Where(item => item != this && item.Checked && item.GroupIndex == GroupIndex).ToList())
                    other.Checked = false;
            }
            base.OnCheckedChanged(e);
        }
    }

    public class SimpleButton : Button
    {
        private System.Windows.Forms.ToolTip _toolTip;

        public SimpleButton()
        {
            Appearance = new AppearanceObject(this);
        }

        public AppearanceObject Appearance { get; }

        public string ToolTip { set => ToolTipHost.Set(this, ref _toolTip, value); }
    }

    /// <summary>
    /// Label that sizes itself to its text by default (Horizontal); Vertical keeps the width it is
    /// given and grows in height to fit the wrapped text; None keeps its size.
    /// </summary>
    public class LabelControl : Label
    {
        private LabelAutoSizeMode _autoSizeMode = LabelAutoSizeMode.Horizontal;
        private System.Windows.Forms.ToolTip _toolTip;

        public LabelControl()
        {
            AutoSize = true;
            Appearance = new AppearanceObject(this);
        }

        public AppearanceObject Appearance { get; }

        public LabelAutoSizeMode AutoSizeMode
        {
            get => _autoSizeMode;
            set
            {
                _autoSizeMode = value;
                AutoSize = value == LabelAutoSizeMode.Horizontal || value == LabelAutoSizeMode.Default;
                FitHeight();
            }
        }

        public string ToolTip { set => ToolTipHost.Set(this, ref _toolTip, value); }

        // A label docked to fill takes the space it is given, as docking overrides auto-size in
        // WinForms; Mono would shrink it to its text.
        public override bool AutoSize { get => base.AutoSize && Dock != DockStyle.Fill; set => base.AutoSize = value; }

        protected override Padding DefaultMargin => new Padding(3);

        public override Size GetPreferredSize(Size proposedSize)
        {
            if (_autoSizeMode != LabelAutoSizeMode.Vertical) return base.GetPreferredSize(proposedSize);
            var width = proposedSize.Width > 0 && proposedSize.Width < int.MaxValue ? proposedSize.Width : Width;
            return new Size(width, HeightFor(width));
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            FitHeight();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            FitHeight();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            FitHeight();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var flags = Appearance.TextOptions.ToFlags();
            if (!UseMnemonic) flags |= TextFormatFlags.NoPrefix;
            var bounds = new Rectangle(Padding.Left, Padding.Top, ClientSize.Width - Padding.Horizontal, ClientSize.Height - Padding.Vertical);
            TextRenderer.DrawText(e.Graphics, Text, Font, bounds, Enabled ? ForeColor : SystemColors.GrayText, flags);
        }

        private int HeightFor(int width)
        {
            var text = Text.Length == 0 ? " " : Text;
            var measured = TextRenderer.MeasureText(text, Font, new Size(Math.Max(1, width - Padding.Horizontal), int.MaxValue), TextFormatFlags.WordBreak);
            return measured.Height + Padding.Vertical;
        }

        private void FitHeight()
        {
            if (_autoSizeMode != LabelAutoSizeMode.Vertical) return;
            var height = HeightFor(Width);
            if (Height != height) Height = height;
        }
    }
}
