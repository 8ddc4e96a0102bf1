/*
 * Shows a modal help dialog whose body text comes from the localized strings and is rendered into
 * a read-only rich text box. The body uses a light line format: a line starting with "# " becomes
 * a bold, larger, colored heading, and every other line is plain text. Show builds the form and
 * its close button, then hands the text box to RenderBody before the dialog opens.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.Shared
{
    internal static class PluginHelp
    {
        private static readonly Color HeadingColor = Color.FromArgb(46, 75, 120);
        private const string HeadingPrefix = "# ";

        public static void Show(IWin32Window owner)
        {
            using (var form = new Form { Text = Strings.Get("Help_Title"), Width = 820, Height = 650, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent })
            {
                var content = new RichTextBox
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    BorderStyle = BorderStyle.None,
                    BackColor = SystemColors.Window,
                    Margin = new Padding(12)
                };
                RenderBody(content, Strings.Get("Help_Body"));
                var close = new Button { Text = Strings.Get("Common_Close"), Width = 110, DialogResult = DialogResult.OK };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
                buttons.Controls.Add(close);
                // The fill-docked text box is added before the bottom-docked button strip, so
                // WinForms docks the strip first and the text box fills only the space left above
                // it.
                form.Controls.Add(content);
                form.Controls.Add(buttons);
                form.AcceptButton = close;
                form.ShowDialog(owner);
            }
        }

        private static void RenderBody(RichTextBox box, string body)
        {
            var normal = new Font(SystemFonts.MessageBoxFont.FontFamily, 10f);
            var heading = new Font(SystemFonts.MessageBoxFont.FontFamily, 12.5f, FontStyle.Bold);
            box.Font = normal;
            // Windows line endings are normalized first so Split on '\n' leaves no stray '\r' in
            // the text. A trailing newline yields an empty last line, which appends only a line
            // break.
            foreach (var rawLine in body.Replace("\r\n", "\n").Split('\n'))
            {
                var isHeading = rawLine.StartsWith(HeadingPrefix, StringComparison.Ordinal);
                var text = isHeading ? rawLine.Substring(HeadingPrefix.Length) : rawLine;
                var start = box.TextLength;
                box.AppendText(text + "\n");
                // The selection covers the line's text but not its appended line break, so each
                // line is styled on its own. An empty line selects zero characters.
                box.Select(start, text.Length);
                box.SelectionFont = isHeading ? heading : normal;
                box.SelectionColor = isHeading ? HeadingColor : SystemColors.WindowText;
            }
            // Clearing the selection and scrolling to the caret leaves the view at the top of the
            // text rather than at the last appended line.
            box.Select(0, 0);
            box.ScrollToCaret();
        }
    }
}
