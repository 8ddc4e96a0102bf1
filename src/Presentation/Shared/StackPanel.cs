/*
 * Lays out visible children top to bottom, stretching each to the client width minus its margins,
 * and sets its own height to the total. GetPreferredSize runs the same measurement without moving
 * anything, so a parent can ask for the height at a given width. Measure asks auto-sized children
 * and nested stack, wrap and frame panels for their height at that width, and uses the fixed size
 * for everything else.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace InvoiceAI.Presentation.Shared
{
    internal sealed class StackPanel : Panel
    {
        public StackPanel()
        {
            Dock = DockStyle.None;
        }

        public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
        {
            // A proposed width of 0, or of 30000 or more, counts as unconstrained. In that case
            // the current Width is used for measuring, and the reported width becomes the widest
            // child plus its margins.
            var width = proposedSize.Width > 0 && proposedSize.Width < 30000
                ? proposedSize.Width
                : Width;
            var height = 0;
            var widest = 0;

            foreach (var child in Controls.Cast<Control>().Where(control => control.Visible))
            {
                var size = Measure(child, Math.Max(0, width - child.Margin.Horizontal));
                height += size.Height + child.Margin.Vertical;
                widest = Math.Max(widest, size.Width + child.Margin.Horizontal);
            }

            return new System.Drawing.Size(
                proposedSize.Width > 0 && proposedSize.Width < 30000 ? proposedSize.Width : widest,
                height);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);

            var width = ClientSize.Width;
            var y = 0;
            foreach (var child in Controls.Cast<Control>().Where(control => control.Visible))
            {
                var margin = child.Margin;
                var childWidth = Math.Max(0, width - margin.Horizontal);
                var size = Measure(child, childWidth);
                child.SetBounds(margin.Left, y + margin.Top, childWidth, size.Height);
                y += size.Height + margin.Vertical;
            }

            // The height is the sum of child heights and vertical margins: children 20 and 30 tall
            // with 4 pixels of vertical margin each give 58.
            if (Height != y) Height = y;
        }

        private static System.Drawing.Size Measure(Control child, int width)
        {
            if (child.AutoSize
                || child is WrapPanel
                || child is StackPanel
                || child is FramePanel)
            {
                return child.GetPreferredSize(new System.Drawing.Size(width, 0));
            }
            return child.Size;
        }
    }
}
