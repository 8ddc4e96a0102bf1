/*
 * Switches a set of logical columns between one stacked column and side-by-side columns as the
 * panel's width crosses a threshold. Each layout switch runs Rebuild, which builds fresh inner
 * stack panels, moves the same section controls into them, and disposes the previous stacks.
 * OnSizeChanged decides the mode, and _wide records the current mode so a rebuild happens only
 * when the mode actually changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace InvoiceAI.Presentation.Shared
{
    /// <summary>
    /// Displays one logical column on a compact window and two equal physical columns on a wide
    /// window. The logical columns are reflowed between panels instead of being recreated, so event
    /// handlers and existing references remain attached to the same controls.
    /// </summary>
    internal sealed class ResponsiveColumns : TableLayoutPanel
    {
        private const int ColumnGap = 24;
        private readonly IReadOnlyList<IReadOnlyList<Control>> _columns;
        private readonly int _twoColumnMinimumWidth;
        private readonly int _singleColumnMaximumWidth;
        /// <summary>
        /// Null only until the first Rebuild completes, so IsWide reads false until then.
        /// </summary>
        private bool? _wide;

        public ResponsiveColumns(
            IReadOnlyList<IReadOnlyList<Control>> columns,
            int twoColumnMinimumWidth,
            int singleColumnMaximumWidth)
        {
            _columns = columns;
            _twoColumnMinimumWidth = twoColumnMinimumWidth;
            _singleColumnMaximumWidth = singleColumnMaximumWidth;
            Dock = DockStyle.Top;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            RowCount = 1;
            RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Rebuild(false);
        }

        public bool IsWide => _wide == true;

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // The width is compared with the threshold inclusively: with a threshold of 900, a
            // width of 899 gives one column and 900 gives two.
            var wide = ClientSize.Width >= _twoColumnMinimumWidth;
            if (wide != _wide)
                Rebuild(wide);
        }

        private void Rebuild(bool wide)
        {
            SuspendLayout();

            // The old stacks are captured before clearing and are disposed only after the sections
            // have been added to the new stacks. Adding a control to a new parent removes it from
            // its old one, so disposing the old stacks does not dispose the sections.
            var previousStacks = Controls.Cast<Control>().ToList();
            Controls.Clear();
            ColumnStyles.Clear();

            // Wide mode makes one stack per logical column. Narrow mode flattens all sections, in
            // column order, into a single stack capped at the single-column maximum width.
            var stacks = wide
                ? _columns.Select(column => CreateStack(column, 0)).ToList()
                : new List<TableLayoutPanel> { CreateStack(_columns.SelectMany(column => column).ToList(), _singleColumnMaximumWidth) };
            ColumnCount = stacks.Count;
            for (var i = 0; i < stacks.Count; i++)
            {
                // Each stack gets an equal percentage of the width, for example 50% each with two
                // stacks.
                ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / stacks.Count));
                // The 24-pixel gap is split as 12 pixels on the inner side of each column, so
                // outer edges stay flush. With two columns, the first gets a right margin of 12
                // and the second a left margin of 12.
                stacks[i].Margin = wide
                    ? new Padding(i == 0 ? 0 : ColumnGap / 2, 0, i == stacks.Count - 1 ? 0 : ColumnGap / 2, 0)
                    : new Padding(0);
                Controls.Add(stacks[i], i, 0);
            }

            foreach (var control in previousStacks) control.Dispose();
            _wide = wide;
            ResumeLayout(true);
        }

        /// <summary>
        /// A maximumWidth of 0 gives a fill-docked stack with a MaximumSize of 0, which WinForms
        /// treats as no limit. A positive value docks the stack to the top and caps its width.
        /// </summary>
        private static TableLayoutPanel CreateStack(IEnumerable<Control> sections, int maximumWidth)
        {
            var stack = new TableLayoutPanel
            {
                Dock = maximumWidth > 0 ? DockStyle.Top : DockStyle.Fill,
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MaximumSize = new Size(maximumWidth, 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            foreach (var section in sections)
            {
                section.Dock = DockStyle.Fill;
                stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                // Each section goes into the row numbered by the current RowCount, and the count
                // is raised afterwards, so sections are stacked in the order they are given.
                stack.Controls.Add(section, 0, stack.RowCount);
                stack.RowCount++;
            }
            return stack;
        }
    }
}
