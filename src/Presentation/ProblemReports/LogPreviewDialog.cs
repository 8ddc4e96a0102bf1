/*
 * Read-only modal form that shows the log text a problem report would carry. The constructor
 * builds a summary line with the line count and the size in kilobytes, a monospace, non-wrapping
 * text box holding the text, and a footer with a close button. The close button is the
 * CancelButton, so Esc also closes the form. A null snapshot, or one with zero lines, shows the
 * empty message and a blank text box.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Application.ProblemReports;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.ProblemReports
{
    /// <summary>
    /// «Показать, что именно будет отправлено»: текст логов, который уйдёт в отчёт.
    /// Только чтение.
    /// </summary>
    internal sealed class LogPreviewDialog : Form
    {
        /// <param name="snapshot">готовый текст (<see cref="ProblemReportService.PreviewLogs"/>)</param>
        public LogPreviewDialog(LogSnapshot snapshot)
        {
            Text = Strings.Get("LogPreview_Title");
            ClientSize = new Size(760, 520);
            MinimumSize = new Size(480, 320);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;

            // A null snapshot is treated like one with no lines, so snapshot members are only read
            // when it is non-null.
            var isEmpty = snapshot == null || snapshot.LineCount == 0;
            var summary = new Label(); summary.Dock = DockStyle.Top; summary.Height = 40;
            summary.Padding = new Padding(16, 12, 16, 0);
            summary.ForeColor = SystemColors.GrayText;
            summary.UseCompatibleTextRendering = false;
            // The kilobytes are rounded up as (ByteCount + 1023) / 1024. For example, 1 byte gives
            // 1, 1024 bytes give 1 and 1025 bytes give 2.
            summary.Text = isEmpty
                ? Strings.Get("LogPreview_Empty")
                : Strings.Format("LogPreview_Summary",
                    snapshot.LineCount, (snapshot.ByteCount + 1023) / 1024);

            var text = new TextBox();
            text.Dock = DockStyle.Fill;
            text.Multiline = true;
            text.ReadOnly = true;
            text.ScrollBars = ScrollBars.Both;
            text.WordWrap = false;
            // The TextBox default limit of 32767 characters would cut long log text, so the limit
            // is raised to the maximum.
            text.MaxLength = int.MaxValue;
            text.Font = new Font(FontFamily.GenericMonospace, 9F);
            text.BackColor = SystemColors.Window;
            // Без выделения, курсор в начале текста.
            text.Text = isEmpty ? "" : snapshot.Text;
            text.Select(0, 0);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 52 };
            var close = new SimpleButton { Text = Strings.Get("LogPreview_Close"), Width = 110, Height = 30 };
            close.DialogResult = DialogResult.Cancel;
            footer.Controls.Add(close);
            footer.Resize += delegate
            {
                close.SetBounds(footer.ClientSize.Width - close.Width - 16, 11, close.Width, close.Height);
            };
            // The button is placed once here because Resize may not fire before the form is first
            // shown. The Resize handler keeps it 16 px from the right edge after that.
            close.SetBounds(footer.ClientSize.Width - close.Width - 16, 11, close.Width, close.Height);

            // The Fill text box is added first, so it is docked last and takes the space left
            // between the Top summary and the Bottom footer.
            Controls.Add(text);
            Controls.Add(summary);
            Controls.Add(footer);
            CancelButton = close;
        }
    }
}
