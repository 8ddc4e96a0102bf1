/*
 * Shows a reply to a problem report in a resizable modal window: two gray captions carrying the
 * user's original comment, a bold heading, a read-only scrolling box with the reply text, and a
 * close button. The labels and text box are positioned by hand rather than docked, and
 * ArrangeContent recomputes their bounds at construction and on every resize; only the footer is
 * docked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using DevExpress.XtraEditors;

using InvoiceAI.Application.ProblemReports;
using InvoiceAI.Localization;
using InvoiceAI.Presentation.Shared;

namespace InvoiceAI.Presentation.ProblemReports
{
    /// <summary>
    /// Ответ на обращение: сверху «Вы написали» с отрывком исходного комментария, ниже — текст ответа.
    /// Подписи измеряются по ширине окна, поле ответа занимает оставшуюся высоту.
    /// </summary>
    internal sealed class ReportReplyDialog : Form
    {
        private const int Inset = 16;
        private const int Gap = 6;
        private const int ExcerptMaxHeight = 70;

        /// <summary>
        /// Derived from the form font, owned by the dialog and released in Dispose.
        /// </summary>
        private readonly Font _boldFont;
        private readonly Label _youWrote;
        private readonly Label _excerpt;
        private readonly Label _answer;
        private readonly TextBox _text;
        private readonly Panel _footer;

        public ReportReplyDialog(ReportReply reply)
        {
            Text = Strings.Get("ReportReply_Title");
            ClientSize = new Size(560, 400);
            MinimumSize = new Size(420, 320);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            _boldFont = new Font(Font, FontStyle.Bold);

            _youWrote = Caption(Strings.Get("ReportReply_YouWrote"), Font, SystemColors.GrayText);
            _excerpt = Caption(reply.Comment, Font, SystemColors.GrayText);
            _answer = Caption(Strings.Get("ReportReply_Answer"), _boldFont, SystemColors.ControlText);
            _text = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = SystemColors.Window,
                Text = reply.Text
            };
            // Leaves the caret at the start with no text selected.
            _text.Select(0, 0);

            _footer = new Panel { Dock = DockStyle.Bottom, Height = 52 };
            var close = new SimpleButton { Text = Strings.Get("ReportReply_Close"), Width = 120, Height = 30, DialogResult = DialogResult.OK };
            _footer.Controls.Add(close);
            // Keeps the close button 16 pixels from the right edge and vertically centered, since
            // 52 minus 30 leaves 22, split 11 above and below. The direct call below places it
            // before any resize happens.
            _footer.Resize += (sender, args) => close.SetBounds(
                _footer.ClientSize.Width - close.Width - 16, 11, close.Width, close.Height);
            close.SetBounds(_footer.ClientSize.Width - close.Width - 16, 11, close.Width, close.Height);

            Controls.Add(_youWrote);
            Controls.Add(_excerpt);
            Controls.Add(_answer);
            Controls.Add(_text);
            Controls.Add(_footer);
            // Enter and Esc both close the dialog with OK.
            AcceptButton = close;
            CancelButton = close;

            Resize += (sender, args) => ArrangeContent();
            ArrangeContent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _boldFont.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// AutoSize is off because ArrangeContent sets each label's height from its measured text;
        /// null text becomes empty.
        /// </summary>
        private static Label Caption(string text, Font font, Color color)
        {
            return new Label
            {
                Text = text ?? "",
                Font = font,
                ForeColor = color,
                AutoSize = false,
                UseCompatibleTextRendering = false
            };
        }

        /// <summary>
        /// Stacks the controls top to bottom from the Inset margin, each starting just below the
        /// previous one, with the width never under 120. Example: a 560 by 400 client area gives a
        /// width of 528; if the heading ends at 120, the text box starts at 126 and gets 400 - 52 -
        /// 126 - 16 = 206 pixels. The excerpt is capped at 70 pixels, and the text box never gets
        /// less than 60.
        /// </summary>
        private void ArrangeContent()
        {
            int width = Math.Max(120, ClientSize.Width - 2 * Inset);
            int bottom = Inset;

            _youWrote.SetBounds(Inset, bottom, width, LabelMeasure.Height(_youWrote, width));
            bottom = _youWrote.Bottom + 2;

            _excerpt.SetBounds(Inset, bottom, width, Math.Min(ExcerptMaxHeight, LabelMeasure.Height(_excerpt, width)));
            bottom = _excerpt.Bottom + 12;

            _answer.SetBounds(Inset, bottom, width, LabelMeasure.Height(_answer, width));
            bottom = _answer.Bottom + Gap;

            _text.SetBounds(Inset, bottom, width,
                Math.Max(60, ClientSize.Height - _footer.Height - bottom - Inset));
        }
    }
}
