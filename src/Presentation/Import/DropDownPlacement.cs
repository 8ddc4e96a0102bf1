using System;
using System.Drawing;

namespace InvoiceAI.Presentation.Import
{
    /// <summary>
    /// Где показывать всплывающее меню ячейки: под ячейкой, а если там не хватает места — над ней,
    /// иначе прижатым к нижнему краю рабочей области.
    /// </summary>
    internal static class DropDownPlacement
    {
        public static Point Below(Rectangle anchor, Size menu, Rectangle workingArea)
        {
            // The menu's right edge lines up with the cell's right edge and stays inside the
            // working area. For example, an anchor right of 500 and a 200 px menu give x = 300. If
            // the menu is wider than the area, it aligns to the left edge.
            int right = Math.Max(Math.Min(anchor.Right - menu.Width, workingArea.Right - menu.Width), workingArea.Left);

            int below = anchor.Bottom;
            if (below + menu.Height > workingArea.Bottom)
            {
                int above = anchor.Top - menu.Height;
                // The menu goes above the cell if it fits there. Otherwise its bottom sits on the
                // area's bottom edge, but its top never goes above the area's top.
                below = above >= workingArea.Top ? above : Math.Max(workingArea.Top, workingArea.Bottom - menu.Height);
            }
            return new Point(right, below);
        }
    }
}
