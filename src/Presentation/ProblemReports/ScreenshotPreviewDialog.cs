/*
 * Shows a problem-report screenshot scaled to fit a resizable window, with a close button docked
 * below it. The image bytes are decoded once into a bitmap that the dialog owns and frees when
 * disposed.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using DevExpress.XtraEditors;

using InvoiceAI.Application.ProblemReports;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.ProblemReports
{
    /// <summary>
    /// Предпросмотр снимка в полном окне.
    /// </summary>
    internal sealed class ScreenshotPreviewDialog : Form
    {
        private readonly PictureBox _picture;

        public ScreenshotPreviewDialog(ScreenshotImage image)
        {
            Text = Strings.Get("ScreenshotPreview_Title");
            ClientSize = new Size(900, 620);
            MinimumSize = new Size(480, 320);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;

            // Zoom scales the image to the box while keeping its aspect ratio, leaving dark bands
            // on the spare sides.
            _picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = SystemColors.ControlDark };
            // Копия, чтобы поток не удерживался открытым всё время предпросмотра.
            using (var source = new MemoryStream(image.Bytes))
            using (var decoded = Image.FromStream(source))
                _picture.Image = new Bitmap(decoded);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 52 };
            // Close carries DialogResult Cancel and is the CancelButton, so a click or Esc closes
            // the dialog.
            var close = new SimpleButton { Text = Strings.Get("ScreenshotPreview_Close"), Width = 110, Height = 30, DialogResult = DialogResult.Cancel };
            footer.Controls.Add(close);
            // Right-aligned 16 pixels from the edge and centered in the 52-pixel footer; the call
            // below places it before any resize.
            footer.Resize += (sender, args) => close.SetBounds(footer.ClientSize.Width - close.Width - 16, 11, close.Width, close.Height);
            close.SetBounds(footer.ClientSize.Width - close.Width - 16, 11, close.Width, close.Height);

            // Added before the docked footer so that, with docking applied in reverse order, the
            // footer takes its strip and the picture fills the rest.
            Controls.Add(_picture);
            Controls.Add(footer);
            CancelButton = close;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _picture.Image?.Dispose();
            base.Dispose(disposing);
        }
    }
}
