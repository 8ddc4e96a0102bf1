// Stand-in for the UI control library's DevExpress.Utils and DevExpress.Data namespaces (appearance, text options, formats).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.Utils
{
    public enum DefaultBoolean { True, False, Default }

    public enum EditorShowMode { Default, MouseDown, MouseDownFocused }

    public enum FormatType { None, Numeric }

    public enum HorzAlignment { Default, Near, Center, Far }

    public enum VertAlignment { Default, Top, Center, Bottom }

    public enum WordWrap { Default, Wrap, NoWrap }

    public enum Trimming { Default, None, Character, EllipsisCharacter, EllipsisWord }

    /// <summary>
    /// Colours and font of a control or of a grid row. When it belongs to a control, every setter
    /// goes straight to that control.
    /// </summary>
    public class AppearanceObject
    {
        private readonly Control _owner;
        private Color _foreColor;
        private Color _backColor;
        private Font _font;

        public AppearanceObject() : this(null)
        {
        }

        internal AppearanceObject(Control owner)
        {
            _owner = owner;
            TextOptions = new TextOptions(owner);
        }

        public Color ForeColor
        {
            get => _owner?.ForeColor ?? _foreColor;
            set { _foreColor = value; if (_owner != null) _owner.ForeColor = value; }
        }

        public Color BackColor
        {
            get => _owner?.BackColor ?? _backColor;
            set { _backColor = value; if (_owner != null) _owner.BackColor = value; }
        }

        public Font Font
        {
            get => _owner?.Font ?? _font ?? Control.DefaultFont;
            set { _font = value; if (_owner != null) _owner.Font = value; }
        }

        public TextOptions TextOptions { get; }
    }

    /// <summary>Alignment, wrapping and trimming of the owner's text; the owner repaints on each change.</summary>
    public class TextOptions
    {
        private readonly Control _owner;
        private HorzAlignment _hAlignment;
        private VertAlignment _vAlignment;
        private WordWrap _wordWrap;
        private Trimming _trimming;

        internal TextOptions(Control owner)
        {
            _owner = owner;
        }

        public HorzAlignment HAlignment { get => _hAlignment; set { _hAlignment = value; _owner?.Invalidate(); } }

        public VertAlignment VAlignment { get => _vAlignment; set { _vAlignment = value; _owner?.Invalidate(); } }

        public WordWrap WordWrap { get => _wordWrap; set { _wordWrap = value; _owner?.Invalidate(); } }

        public Trimming Trimming { get => _trimming; set { _trimming = value; _owner?.Invalidate(); } }

        /// <summary>The TextRenderer flags these options stand for; text wraps unless NoWrap is set.</summary>
        internal TextFormatFlags ToFlags()
        {
            var flags = _wordWrap == WordWrap.NoWrap ? TextFormatFlags.SingleLine : TextFormatFlags.WordBreak;
            if (_hAlignment == HorzAlignment.Center) flags |= TextFormatFlags.HorizontalCenter;
            else if (_hAlignment == HorzAlignment.Far) flags |= TextFormatFlags.Right;
            if (_vAlignment == VertAlignment.Center) flags |= TextFormatFlags.VerticalCenter;
            else if (_vAlignment == VertAlignment.Bottom) flags |= TextFormatFlags.Bottom;
            if (_trimming == Trimming.EllipsisWord) flags |= TextFormatFlags.WordEllipsis;
            else if (_trimming == Trimming.EllipsisCharacter) flags |= TextFormatFlags.EndEllipsis;
            return flags;
        }
    }

    /// <summary>Display format of a grid column; the column applies it to its cells.</summary>
    public class FormatInfo
    {
        private readonly Action<string> _apply;
        private string _formatString = "";

        internal FormatInfo(Action<string> apply)
        {
            _apply = apply;
        }

        public FormatType FormatType { get; set; }

        public string FormatString
        {
            get => _formatString;
            set { _formatString = value ?? ""; _apply(_formatString); }
        }
    }
}

namespace DevExpress.Utils.Extensions
{
    /// <summary>Only gives the namespace a type; it holds no extension methods.</summary>
    public static class ExtensionsPlaceholder
    {
    }
}

namespace DevExpress.Data
{
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class SelectionChangedEventArgs : EventArgs
    {
    }
}
