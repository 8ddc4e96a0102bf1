/*
 * Builds a configuration block as a single-column table: a bold title, a one-pixel divider, and
 * then whatever is passed to Add, each in its own auto-sized row in call order. Labels created by
 * the caption, hint and status helpers are remembered. On every size change their width is set to
 * the panel's inner width, and because their autosize is vertical only, long text wraps instead of
 * overflowing. The panel owns the derived header font and disposes it along with itself.
 */
using System;
using System.Collections.Generic;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using System.Drawing;
using System.Windows.Forms;

namespace InvoiceAI.Presentation.Shared
{
    /// <summary>
    /// Все конфигурационные вкладки плагина собираются из одинаковых блоков (Caption + содержимое)
    /// </summary>
    internal sealed class SectionPanel : TableLayoutPanel
    {
        private static readonly Color HintColor = Color.FromArgb(110, 110, 110);

        /// <summary>
        /// Created in the constructor from the label's default font and released in Dispose.
        /// </summary>
        private readonly Font _headerFont;
        /// <summary>
        /// Labels whose width follows the panel's inner width on every resize.
        /// </summary>
        private readonly List<LabelControl> _wrapping = new List<LabelControl>();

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
                Margin = new Padding(0, 0, 0, 4),
            };
            // Uses the same family as the default label font, 1.5 points larger and bold.
            _headerFont = new Font(
                header.Appearance.Font.FontFamily,
                header.Appearance.Font.Size + 1.5f,
                FontStyle.Bold);
            header.Appearance.Font = _headerFont;

            AddWrapping(header);
            // A one-pixel ControlDark strip that serves as the divider under the title.
            Add(new Panel { Height = 1, BackColor = SystemColors.ControlDark, Margin = new Padding(0, 0, 0, 8) });
        }

        public T Add<T>(T control, bool stretch = true) where T : Control
        {
            // With stretch, the control spans the whole column. Without it, the control keeps its
            // own width and is pinned to the left edge.
            control.Anchor = stretch
                ? AnchorStyles.Left | AnchorStyles.Right
                : AnchorStyles.Left;
            // Only the WinForms default margin of 3 on every side is replaced, so a margin the
            // caller has set is kept.
            if (control.Margin == new Padding(3)) control.Margin = new Padding(0, 0, 0, 8);

            RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(control, 0, RowCount);
            RowCount += 1;
            return control;
        }

        public LabelControl AddCaption(string text)
        {
            var label = new LabelControl
            {
                Text = text,
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Margin = new Padding(0, 0, 0, 3),
            };
            return AddWrapping(label);
        }

        public LabelControl AddHint(string text)
        {
            var label = new LabelControl
            {
                Text = text,
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Margin = new Padding(0, 0, 0, 8),
            };
            label.Appearance.ForeColor = HintColor;
            return AddWrapping(label);
        }

        /// <summary>
        /// Starts with no text; the caller fills it in later through the returned label.
        /// </summary>
        public LabelControl AddStatus()
        {
            var label = new LabelControl
            {
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Margin = new Padding(0, 0, 0, 4),
            };
            return AddWrapping(label);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _headerFont.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            FitWrappingLabels();
        }

        /// <summary>
        /// Sizes the label immediately so that it wraps correctly even if no further resize
        /// happens.
        /// </summary>
        private LabelControl AddWrapping(LabelControl label)
        {
            _wrapping.Add(label);
            Add(label);
            FitWrappingLabels();
            return label;
        }

        private void FitWrappingLabels()
        {
            // Before the panel has a real size the width is zero or negative; labels are then left
            // as they are until the next size change.
            var width = ClientSize.Width - Padding.Horizontal;
            if (width <= 0) return;

            foreach (var label in _wrapping)
            {
                // For example, a client width of 420 with 10 pixels of padding on each side gives
                // 400. The helper labels have no horizontal margin, so each one gets 400.
                var fit = width - label.Margin.Horizontal;
                if (label.Width != fit) label.Width = fit;
            }
        }
    }
}
