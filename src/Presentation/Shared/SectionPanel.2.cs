/*
 * Builds a single-column, auto-sizing section made of a heading label, a one-pixel divider, and
 * then any controls appended in order. Every control goes through Add, which gives it its own
 * auto-sized row and a default bottom spacing. Text labels are also registered in _wrapping, so
 * FitWrappingLabels can set their width to match the panel. Their AutoSizeMode is Vertical, so the
 * labels then grow in height to fit the text. The width is refitted when a label is added and
 * whenever the panel's size changes.
 */
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace InvoiceAI.Presentation.Shared
{
    /// <summary>
    /// A panel section: a bold, larger heading over a thin divider, followed by the section's
    /// controls. Created once and filled with Add calls, so tab pages can be described top to
    /// bottom as a flat list of sections.
    /// </summary>
    internal sealed class SectionPanel : TableLayoutPanel
    {
        private static readonly Color HintColor = Color.FromArgb(110, 110, 110);

        /// <summary>
        /// Derived from the label's default font, so it is owned here and released in Dispose.
        /// </summary>
        private readonly Font _headerFont;
        private readonly System.Collections.Generic.List<LabelControl> _wrapping =
            new System.Collections.Generic.List<LabelControl>();

        public SectionPanel(string title)
        {
            ColumnCount = 1;
            Dock = DockStyle.Top;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Margin = new Padding(0, 0, 0, 14);
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            var header = new LabelControl
            {
                Text = title,
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Margin = new Padding(0, 0, 0, 4)
            };
            // The heading is 1.5 points larger than the label's default font and bold.
            _headerFont = new Font(
                header.Appearance.Font.FontFamily,
                header.Appearance.Font.Size + 1.5f,
                FontStyle.Bold);
            header.Appearance.Font = _headerFont;
            AddWrapping(header);

            // The divider has an explicit margin, so Add keeps it rather than replacing it with
            // the default spacing.
            Add(new Panel
            {
                Height = 1,
                BackColor = SystemColors.ControlDark,
                Margin = new Padding(0, 0, 0, 8)
            });
        }

        public T Add<T>(T control, bool stretch = true) where T : Control
        {
            // With stretch, anchoring to both sides makes the control span the column's width.
            // Without it, the control keeps its own width and sits at the left edge.
            control.Anchor = stretch
                ? AnchorStyles.Left | AnchorStyles.Right
                : AnchorStyles.Left;
            // A margin of 3 on all sides is the WinForms default, so a control nobody has given a
            // margin receives 8 pixels of bottom spacing instead. Any margin set explicitly is
            // kept.
            if (control.Margin == new Padding(3))
                control.Margin = new Padding(0, 0, 0, 8);

            RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(control, 0, RowCount);
            RowCount++;
            return control;
        }

        public LabelControl AddCaption(string text)
        {
            var label = new LabelControl
            {
                Text = text,
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Margin = new Padding(0, 0, 0, 3)
            };
            return AddWrapping(label);
        }

        public LabelControl AddHint(string text)
        {
            var label = new LabelControl
            {
                Text = text,
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Margin = new Padding(0, 0, 0, 8)
            };
            label.Appearance.ForeColor = HintColor;
            return AddWrapping(label);
        }

        /// <summary>
        /// The label starts with no text and is returned so the caller can fill it in later.
        /// </summary>
        public LabelControl AddStatus()
        {
            var label = new LabelControl
            {
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Margin = new Padding(0, 0, 0, 4)
            };
            return AddWrapping(label);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _headerFont.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnSizeChanged(System.EventArgs e)
        {
            base.OnSizeChanged(e);
            FitWrappingLabels();
        }

        private LabelControl AddWrapping(LabelControl label)
        {
            // The label is registered before Add places it, and its width is fitted right away so
            // it wraps from the first layout.
            _wrapping.Add(label);
            Add(label);
            FitWrappingLabels();
            return label;
        }

        /// <summary>
        /// Text labels keep an explicit width and grow vertically when the text is longer.
        /// </summary>
        private void FitWrappingLabels()
        {
            // A width of zero or less means the panel has no usable size yet, and fitting is
            // skipped until a later size change.
            var width = ClientSize.Width - Padding.Horizontal;
            if (width <= 0) return;

            foreach (var label in _wrapping)
            {
                // For example, with a client width of 400, no padding and a label margin of 0, the
                // label is set to 400 pixels wide. It is only assigned when the value differs,
                // which avoids needless layout passes.
                var wanted = width - label.Margin.Horizontal;
                if (label.Width != wanted) label.Width = wanted;
            }
        }
    }
}
