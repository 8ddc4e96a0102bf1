/*
 * Shows groups of controls either side by side, one column per group, or merged into a single
 * stacked column, and switches between the two when its client width crosses a threshold. The
 * constructor builds the single-column layout. Each size change recomputes the mode and rebuilds
 * only when the mode differs from the cached one. A rebuild wraps each group in a fresh one-column
 * stack, adds the stacks, and then disposes the previous stacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace InvoiceAI.Presentation.Shared
{
    internal sealed class ResponsiveColumns : TableLayoutPanel
    {
        private const int ColumnGap = 24;

        private readonly IReadOnlyList<IReadOnlyList<Control>> _columns;
        private readonly int _twoColumnMinimumWidth;
        private readonly int _singleColumnMaximumWidth;
        /// <summary>
        /// Holds the mode last built. It is null only until the constructor's Rebuild finishes, and
        /// OnSizeChanged compares against it so that only a real switch triggers a rebuild.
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

        public bool IsWide => _wide ?? false;

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // The boundary is inclusive: with a minimum of 900, a width of 899 stays single-column
            // and 900 switches to columns.
            var wide = ClientSize.Width >= _twoColumnMinimumWidth;
            if (wide != _wide) Rebuild(wide);
        }

        private void Rebuild(bool wide)
        {
            SuspendLayout();
            var previous = Controls.Cast<Control>().ToList();
            Controls.Clear();
            ColumnStyles.Clear();

            // In wide mode each group gets its own uncapped stack. In narrow mode all groups are
            // concatenated in their given order into one stack whose width is capped at the
            // single-column maximum.
            var panels = wide
                ? _columns.Select(column => CreateStack(column, 0)).ToList()
                : new List<TableLayoutPanel>
                {
                    CreateStack(_columns.SelectMany(column => column).ToList(), _singleColumnMaximumWidth),
                };

            ColumnCount = panels.Count;
            for (var column = 0; column < panels.Count; column++)
            {
                // Columns share the width equally, so three stacks get 33.3% each.
                ColumnStyles.Add(new ColumnStyle(
                    SizeType.Percent, 100f / panels.Count));
                // Outer edges get no margin and each inner edge gets half the gap, so neighbouring
                // columns end up 12 + 12 = 24 pixels apart.
                panels[column].Margin = wide
                    ? new Padding(
                        column == 0 ? 0 : ColumnGap / 2,
                        0,
                        column == panels.Count - 1 ? 0 : ColumnGap / 2,
                        0)
                    : new Padding(0);
                Controls.Add(panels[column], column, 0);
            }

            // Adding a section to a new stack moves it out of its old parent, so disposing the old
            // stacks here leaves the sections alive.
            foreach (var control in previous) control.Dispose();
            _wide = wide;
            ResumeLayout(true);
        }

        private static TableLayoutPanel CreateStack(
            IEnumerable<Control> sections,
            int maximumWidth)
        {
            // A positive maximum docks the stack to the top and caps its width. A maximum of 0
            // fills the cell, and a zero dimension in MaximumSize means no limit.
            var panel = new TableLayoutPanel
            {
                Dock = maximumWidth > 0 ? DockStyle.Top : DockStyle.Fill,
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MaximumSize = new System.Drawing.Size(maximumWidth, 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            foreach (var section in sections)
            {
                section.Dock = DockStyle.Fill;
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                // Each section is placed at the current row count, and the count is then
                // incremented, so sections appear in input order.
                panel.Controls.Add(section, 0, panel.RowCount);
                panel.RowCount++;
            }

            return panel;
        }
    }
}
