/*
 * Places visible children left to right and starts a new line when the next child would pass the
 * right padding edge. Arrange serves both measuring (without moving children) and layout (setting
 * bounds), and returns the total height. OnLayout then resizes the panel to that height when it is
 * docked to the top or FitHeight is set.
 */
using System.Linq;
using System.Windows.Forms;

namespace InvoiceAI.Presentation.Shared
{
    internal sealed class WrapPanel : Panel
    {
        public WrapPanel()
        {
            Dock = DockStyle.Top;
        }

        public bool FitHeight { get; set; }

        public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
        {
            var width = proposedSize.Width > 0 ? proposedSize.Width : Width;
            return new System.Drawing.Size(width, Arrange(width, false));
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            var height = Arrange(ClientSize.Width, true);
            if (Dock == DockStyle.Top || FitHeight)
            {
                if (Height != height) Height = height;
            }
        }

        private int Arrange(int width, bool apply)
        {
            var x = Padding.Left;
            var y = Padding.Top;
            var lineHeight = 0;
            var right = width - Padding.Right;

            foreach (var child in Controls.Cast<Control>().Where(control => control.Visible))
            {
                // Auto-sized children report their natural size with no constraint; all other
                // children keep their fixed Size.
                var size = child.AutoSize ? child.GetPreferredSize(System.Drawing.Size.Empty) : child.Size;
                var margin = child.Margin;
                var needed = size.Width + margin.Horizontal;

                // A line breaks only when it already holds a child, so a child wider than the row
                // still sits alone on its own line.
                if (x > Padding.Left && x + needed > right)
                {
                    x = Padding.Left;
                    y += lineHeight;
                    lineHeight = 0;
                }

                if (apply) child.SetBounds(x + margin.Left, y + margin.Top, size.Width, size.Height);
                x += needed;
                // The line height is the tallest child on that line including margins: children 20
                // and 28 tall with 2 pixels of vertical margin give 30.
                lineHeight = System.Math.Max(lineHeight, size.Height + margin.Vertical);
            }

            return y + lineHeight + Padding.Bottom;
        }
    }
}
