/*
 * Modal form that wraps ProblemReportPanel with a footer holding a hint label, Send and Cancel.
 * Each panel Changed event re-checks the draft through ProblemReportService.Check, and Send is
 * enabled only when no problem is found. The panel's preview events open the log or screenshot
 * preview dialogs. Sending runs the service under a _busy flag that blocks re-entry and
 * re-validation and locks the panel. On success the form stores Result and closes with OK. On
 * failure it unlocks and shows the error text in red.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Application.ProblemReports;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.ProblemReports
{
    /// <summary>
    /// Диалог отчёта о проблеме: комментарий, логи (+предпросмотр), снимок экрана, отправка.
    /// «Отправить» заблокирован на всё время вызова backend, повторное нажатие игнорируется.
    /// </summary>
    internal sealed class ProblemReportDialog : Form
    {
        private readonly ProblemReportService _service;
        private readonly ProblemReportPanel _panel;
        private readonly SimpleButton _send;
        private readonly SimpleButton _cancel;
        private readonly Label _hint;
        /// <summary>
        /// _busy is true from the start of SendAsync until the result arrives. While it is set,
        /// UpdateState does nothing and repeated Send clicks return early.
        /// </summary>
        private bool _busy;

        /// <param name="service">заранее собранный сервис (<see cref="ProblemReportLauncher"/>).</param>
        public ProblemReportDialog(ProblemReportService service, ProblemReportOrigin origin, string errorSummary)
        {
            _service = service ?? throw new ArgumentNullException("service");

            Text = Strings.Get("Report_Title");
            ClientSize = new Size(600, 640);
            MinimumSize = new Size(520, 480);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            // The service's CaptureScreenshot becomes the panel's capture delegate, so the
            // screenshot is taken when the user ticks the checkbox.
            _panel = new ProblemReportPanel(origin, errorSummary, _service.CaptureScreenshot);
            _panel.Dock = DockStyle.Fill;

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 56,
                BackColor = SystemColors.Control };
            _send = new SimpleButton { Text = Strings.Get("Report_Send"), Width = 120,
                Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            var cancel = new SimpleButton { Text = Strings.Get("Report_Cancel"), Width = 110,
                Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            cancel.DialogResult = DialogResult.Cancel;
            _cancel = cancel;
            _hint = new Label { AutoSize = false, Left = 16, Top = 8, Height = 42,
                UseCompatibleTextRendering = false, ForeColor = SystemColors.GrayText };
            footer.Controls.Add(_hint);
            footer.Controls.Add(_send);
            footer.Controls.Add(_cancel);
            footer.Resize += delegate { PlaceFooter(footer); };
            // The first placement runs here because Resize may not fire before the form is shown.
            PlaceFooter(footer);

            Controls.Add(_panel);
            Controls.Add(footer);
            AcceptButton = null; // Enter в комментарии = перевод строки, не отправка
            CancelButton = _cancel;

            // The click handler awaits SendAsync on the UI thread, so the code after the await
            // updates controls on that same thread.
            _send.Click += async delegate { await SendAsync(); };

            _panel.Changed += UpdateState;
            _panel.PreviewRequested += ShowPreview;
            _panel.ScreenshotPreviewRequested += ShowScreenshot;
            // Sets the initial state, so Send starts disabled when the opening draft does not pass
            // Check.
            UpdateState();
        }

        /// <summary>Результат при успешной отправке; null — закрыто без отправки.</summary>
        public ProblemReportSendResult Result { get; private set; }

        private void PlaceFooter(Control footer)
        {
            // Controls are placed from the right. Cancel sits 16 px from the edge, Send 8 px left
            // of Cancel, and the hint spans from x=16 to 12 px short of Send, at least 80 px wide.
            // For a 600 px footer: Cancel at 474, Send at 346, hint width 318.
            _cancel.SetBounds(footer.ClientSize.Width - _cancel.Width - 16, 13,
                _cancel.Width, _cancel.Height);
            _send.SetBounds(_cancel.Left - _send.Width - 8, 13, _send.Width, _send.Height);
            _hint.SetBounds(16, 8, Math.Max(80, _send.Left - 16 - 12), 42);
        }

        private void UpdateState()
        {
            // Skipping validation while sending keeps Send disabled, even if the panel raises
            // Changed during the send.
            if (_busy) return;
            var problem = ProblemReportService.Check(_panel.ToDraft());
            _send.Enabled = problem == ProblemReportProblem.None;
            // Пока проверка не пройдена, «Отправить» серая; подсказка — обычным серым текстом.
            _hint.ForeColor = SystemColors.GrayText;
            // Only a missing comment gets a hint here. Other problems just leave Send disabled
            // with an empty hint.
            _hint.Text = problem == ProblemReportProblem.CommentMissing
                ? ProblemReportMessages.For(problem) : "";
        }

        private void ShowPreview()
        {
            // The logs are read again through PreviewLogs on each click, and the preview form is
            // disposed once it closes.
            using (var dialog = new LogPreviewDialog(_service.PreviewLogs()))
                dialog.ShowDialog(this);
        }

        private void ShowScreenshot(ScreenshotImage image)
        {
            using (var dialog = new ScreenshotPreviewDialog(image))
                dialog.ShowDialog(this);
        }

        private async Task SendAsync()
        {
            if (_busy) return;
            _busy = true;
            _send.Enabled = false;
            _panel.SetBusy(true);
            _hint.ForeColor = SystemColors.GrayText;
            _hint.Text = Strings.Get("Report_Sending");

            ProblemReportSendResult result;
            try
            {
                // The draft is built after the panel is locked, so it matches what the user sees.
                result = await _service.SendAsync(_panel.ToDraft());
            }
            catch (Exception ex)
            {
                // Сервис в нормальном пути ошибки поглощает; инфраструктурный сбой не должен оставить диалог висеть.
                AppLog.Error("Report", "the report dialog could not send", ex);
                // An exception becomes an Unreachable result, so the failure path below still runs
                // and unlocks the dialog.
                result = ProblemReportSendResult.Unreachable(ex.Message);
            }

            // Cancel stays enabled during the send, so the form may be closed and disposed while
            // the call is awaited. In that case, nothing more is touched.
            if (IsDisposed) return;
            _busy = false;
            _panel.SetBusy(false);
            if (result.IsSent)
            {
                // Result is only set on success and stays null otherwise.
                Result = result;
                DialogResult = DialogResult.OK;
                return;
            }
            // UpdateState runs first, because it resets the hint. The red error text is then
            // written over it.
            UpdateState();
            _hint.ForeColor = Color.Firebrick;
            _hint.Text = ProblemReportMessages.For(result);
        }
    }
}
