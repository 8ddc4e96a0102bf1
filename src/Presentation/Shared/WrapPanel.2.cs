using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace InvoiceAI.Presentation.Shared
{
    /// <summary>
    /// Arranges its children left to right and starts a new row when the next child will not fit the
    /// full client width. A top-docked instance sets its own height to exactly what its rows require.
    /// </summary>
    internal sealed class WrapPanel : Panel
    {
        public WrapPanel()
        {
            Dock = DockStyle.Top;
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            // When the proposed width is 0 the current width is used, so the height is measured
            // without moving the children.
            var width = proposedSize.Width > 0 ? proposedSize.Width : Width;
            return new Size(width, Arrange(width, false));
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            var height = Arrange(ClientSize.Width, true);
            // Only a top-docked panel resizes itself; setting Height triggers another layout, but
            // the height then matches and the loop stops.
            if (Dock == DockStyle.Top && Height != height) Height = height;
        }

        private int Arrange(int width, bool apply)
        {
            var x = Padding.Left;
            var y = Padding.Top;
            var rowHeight = 0;
            var rightEdge = width - Padding.Right;
            foreach (var control in Controls.Cast<Control>().Where(control => control.Visible))
            {
                // AutoSize children are measured with an empty proposed size, which means their
                // unconstrained natural size.
                var size = control.AutoSize ? control.GetPreferredSize(Size.Empty) : control.Size;
                var margin = control.Margin;
                var outerWidth = size.Width + margin.Horizontal;
                // A row always takes at least one child, so a child wider than the panel still
                // gets placed instead of wrapping forever.
                if (x > Padding.Left && x + outerWidth > rightEdge)
                {
                    x = Padding.Left;
                    y += rowHeight;
                    rowHeight = 0;
                }
                if (apply)
                    control.SetBounds(x + margin.Left, y + margin.Top, size.Width, size.Height);
                x += outerWidth;
                // A row is as tall as its tallest child, margins included.
                rowHeight = Math.Max(rowHeight, size.Height + margin.Vertical);
            }
            return y + rowHeight + Padding.Bottom;
        }
    }
}
