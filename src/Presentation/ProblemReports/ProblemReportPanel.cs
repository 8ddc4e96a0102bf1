/*
 * Body of the problem-report dialog, laid out by hand inside an auto-scrolling area. Editing the
 * comment updates the counter, and each checkbox enables its preview button. Each of these raises
 * Changed, so the owner can re-check ToDraft. Ticking the screenshot box calls the capture
 * delegate at once and keeps the image in _screenshot. If the capture fails, the box is unticked
 * and the hint turns red. ArrangeContent runs on resize and after screenshot toggles, and gives
 * the comment box whatever height the other rows leave.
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
    /// Тело диалога «Сообщить о проблеме»: комментарий со счётчиком, галка
    /// «Прикрепить логи» с кнопкой предпросмотра, галка «Отправить снимок
    /// экрана» с предпросмотром и пояснение о том, что отправляется всегда.
    /// Раскладка — вручную в прокручиваемом блоке.
    /// </summary>
    internal sealed class ProblemReportPanel : UserControl
    {
        private const int Inset = 16;
        private const int Gap = 10;
        /// <summary>
        /// When the panel is too short, the comment box keeps this height and the content scrolls
        /// instead.
        /// </summary>
        private const int CommentMinHeight = 110;
        private const int OptionHeight = 26;       // галка
        private const int PreviewHeight = 28;      // высота кнопки предпросмотра
        private const int PreviewWidth = 280;      // длиннее кнопка не растягивается
        private const int CounterHeight = 18;
        /// <summary>
        /// Enforced as the memo's MaxLength and shown as the counter's limit.
        /// </summary>
        private const int MaxCommentLength = 2000;

        private readonly ProblemReportOrigin _origin;
        private readonly bool _showsError;
        private readonly Font _boldFont;
        private readonly Font _smallFont;

        private readonly Label _prompt;
        private readonly Label _error;
        private readonly MemoEdit _comment;
        private readonly Label _counter;
        private readonly CheckEdit _includeLogs;
        private readonly Label _logsHint;
        private readonly SimpleButton _preview;
        private readonly Label _alwaysSent;
        private readonly CheckEdit _includeScreenshot;
        private readonly Label _screenshotHint;
        private readonly SimpleButton _previewScreenshot;
        private readonly Func<ScreenshotImage> _capture;        // создание снимка экрана
        private ScreenshotImage _screenshot;
        /// <summary>
        /// Set while the code itself unticks the screenshot box. The CheckedChanged event this
        /// causes then returns at once instead of capturing again.
        /// </summary>
        private bool _restoring;

        public ProblemReportPanel(ProblemReportOrigin origin, string errorSummary,
            Func<ScreenshotImage> capture = null)
        {
            // Without a capture delegate, the fallback returns null, so ticking the screenshot box
            // always fails and unticks it.
            _capture = capture ?? delegate { return null; };
            _origin = origin;
            // The summary is trimmed, so a summary made only of whitespace becomes empty and hides
            // the error label.
            ErrorSummary = (errorSummary ?? "").Trim();

            _boldFont = new Font(Font, FontStyle.Bold);
            // The small font is one point smaller than the control font, but never below 7.
            _smallFont = new Font(Font.FontFamily, Math.Max(7F, Font.Size - 1F));

            AutoScroll = true;
            BackColor = SystemColors.Window;

            _prompt = TextLabel(Strings.Get("Report_CommentPrompt"), _boldFont, SystemColors.ControlText);
            _error = TextLabel(Strings.Format("Report_ErrorLabel", ErrorSummary),
                _smallFont, SystemColors.GrayText);
            // The error label is shown only for reports opened from an error that have a non-empty
            // summary. Otherwise ArrangeContent skips the label and its height.
            _showsError = origin == ProblemReportOrigin.Error && ErrorSummary.Length > 0;
            _error.Visible = _showsError;

            _comment = new MemoEdit();
            _comment.Properties.MaxLength = MaxCommentLength;
            _comment.EditValueChanged += delegate { OnCommentChanged(); };

            _counter = TextLabel("", _smallFont, SystemColors.GrayText);
            _counter.TextAlign = ContentAlignment.TopRight;

            _includeLogs = new CheckEdit();
            _includeLogs.Properties.Caption = Strings.Get("Report_IncludeLogs");
            _includeLogs.CheckedChanged += delegate { OnLogsToggled(); };
            _logsHint = TextLabel(Strings.Get("Report_LogsHint"), _smallFont, SystemColors.GrayText);
            _preview = new SimpleButton { Text = Strings.Get("Report_PreviewLogs"), Enabled = false };
            _preview.Click += delegate { var handler = PreviewRequested; if (handler != null) handler(); };
            _alwaysSent = TextLabel(Strings.Get("Report_AlwaysSent"), _smallFont, SystemColors.GrayText);

            _includeScreenshot = new CheckEdit();
            _includeScreenshot.Properties.Caption = Strings.Get("Report_IncludeScreenshot");
            _includeScreenshot.CheckedChanged += delegate { OnScreenshotToggled(); };
            _screenshotHint = TextLabel(Strings.Get("Report_ScreenshotHint"),
                _smallFont, SystemColors.GrayText);
            _previewScreenshot = new SimpleButton
            {
                Text = Strings.Get("Report_PreviewScreenshot"),
                Enabled = false
            };
            _previewScreenshot.Click += delegate
            {
                var handler = ScreenshotPreviewRequested;
                // Passes the stored _screenshot. The button is enabled only after a capture that
                // returned non-null.
                if (handler != null) handler(_screenshot);
            };

            Controls.AddRange(new Control[]
            {
                _prompt, _error, _comment, _counter, _includeLogs, _logsHint, _preview,
                _includeScreenshot, _screenshotHint, _previewScreenshot, _alwaysSent
            });
            Resize += delegate { ArrangeContent(); };
            UpdateCounter();
            ArrangeContent();
        }

        /// <summary>Изменилось что-то, влияющее на состояние «Отправить».</summary>
        public event Action Changed;

        /// <summary>Нажат «Предпросмотр» под галкой логов.</summary>
        public event Action PreviewRequested;

        /// <summary>Нажат «Предпросмотр» снимка экрана; передаётся сделанный снимок.</summary>
        public event Action<ScreenshotImage> ScreenshotPreviewRequested;

        /// <summary>Краткое описание ошибки, по которой открыт отчёт; может быть пустым.</summary>
        public string ErrorSummary { get; }

        /// <summary>Текущий комментарий.</summary>
        public string Comment
        {
            // Comment is never null, so Length and Check can use it directly.
            get { return _comment.Text ?? ""; }
        }

        public bool IncludeLogs
        {
            get { return _includeLogs.Checked; }
        }

        public bool IncludeScreenshot
        {
            get { return _includeScreenshot.Checked; }
        }

        public ProblemReportDraft ToDraft()
        {
            return new ProblemReportDraft
            {
                Comment = Comment,
                IncludeLogs = IncludeLogs,
                Screenshot = IncludeScreenshot ? _screenshot.Bytes : null,
                Origin = _origin,
                ErrorSummary = ErrorSummary
            };
        }

        /// <summary>Блокировать приём изменений во время отправки.</summary>
        public void SetBusy(bool busy)
        {
            _comment.Enabled = !busy;
            _includeLogs.Enabled = !busy;
            // While not busy, each preview button is re-enabled only if its box is ticked.
            _preview.Enabled = !busy && IncludeLogs;
            _includeScreenshot.Enabled = !busy;
            _previewScreenshot.Enabled = !busy && IncludeScreenshot;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The two fonts are created in the constructor and shared by several labels, so
                // the panel disposes them itself.
                _boldFont.Dispose();
                _smallFont.Dispose();
            }
            base.Dispose(disposing);
        }

        private void OnCommentChanged()
        {
            UpdateCounter();
            var handler = Changed;
            if (handler != null) handler();
        }

        private void OnLogsToggled()
        {
            // The logs hint text does not change here, so no re-layout is needed.
            _preview.Enabled = IncludeLogs;
            var handler = Changed;
            if (handler != null) handler();
        }

        /// <summary>
        /// Снимок экрана делается при включении галки; если снять его не удалось,
        /// галка сбрасывается и показывается предупреждение.
        /// </summary>
        private void OnScreenshotToggled()
        {
            if (_restoring) return;
            if (!_includeScreenshot.Checked)
            {
                // On untick, the hint text is left as it was, and _screenshot keeps any earlier
                // image.
                _previewScreenshot.Enabled = false;
                ArrangeContent();
                var handlerOff = Changed;
                if (handlerOff != null) handlerOff();
                return;
            }
            // Every tick captures again, so a fresh image replaces the previous one.
            _screenshot = _capture();
            if (_screenshot == null)
            {
                // Снимка нет — снять галку, чтобы она не обещала то, что не отправится.
                _restoring = true;
                // This assignment raises CheckedChanged again. The _restoring flag makes that
                // nested call return at once.
                _includeScreenshot.Checked = false;
                _restoring = false;
            }
            ShowScreenshotNote(_screenshot == null);
            _previewScreenshot.Enabled = _screenshot != null;
            // Re-layout is needed because the new hint text may take more or fewer lines.
            ArrangeContent();
            var handler = Changed;
            if (handler != null) handler();
        }
        
        private void ShowScreenshotNote(bool failed)
        {
            _screenshotHint.Text = Strings.Get(failed ? "Report_ScreenshotFailed" : "Report_ScreenshotHint");
            _screenshotHint.ForeColor = failed ? Color.Firebrick : SystemColors.GrayText;
        }

        private void UpdateCounter()
        {
            // The counter reads, for example, "37 / 2000".
            _counter.Text = Comment.Length + " / " + MaxCommentLength;
        }

        private static Label TextLabel(string text, Font font, Color color)
        {
            return new Label
            {
                Text = text ?? "",
                Font = font,
                ForeColor = color,
                AutoSize = false,
                UseCompatibleTextRendering = false,
                BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// Раскладка по прокручиваемому блоку: подсказка, описание ошибки (если есть),
        /// комментарий (занимает оставшуюся высоту, не меньше минимума), счётчик,
        /// галки с подписями и кнопками предпросмотра, пояснение внизу.
        /// </summary>
        private void ArrangeContent()
        {
            // A vertical scrollbar's width is always reserved, and the width is at least 120. For
            // example, a 600 px client with a 17 px scrollbar gives 600 - 32 - 17 = 551.
            int width = Math.Max(120, ClientSize.Width - Inset * 2 - SystemInformation.VerticalScrollBarWidth);
            // Child bounds are in scrolled display coordinates, so the current offset is applied.
            int scrollY = AutoScrollPosition.Y;
            // When scrolled down 50 px, AutoScrollPosition.Y is -50, so the first row goes at 16 -
            // 50 = -34.
            int top = Inset + scrollY;

            _prompt.SetBounds(Inset, top, width, LabelMeasure.Height(_prompt, width));
            top = _prompt.Bottom + 4;

            if (_showsError)
            {
                _error.SetBounds(Inset, top, width, LabelMeasure.Height(_error, width));
                top = _error.Bottom + 4;
            }

            // Total height of everything below the comment. It mirrors the SetBounds sequence that
            // follows, so any change to those rows must be made in both places, or the comment box
            // will overlap them or leave a gap.
            int bottomBlock = 2 + CounterHeight + Gap + OptionHeight
                + LabelMeasure.Height(_logsHint, width - 24) + 6 + PreviewHeight
                + Gap + OptionHeight + 2
                + LabelMeasure.Height(_screenshotHint, width - 24) + 6 + PreviewHeight
                + Gap + LabelMeasure.Height(_alwaysSent, width) + Inset;
            // (top - scrollY) turns the position back into an unscrolled offset. For example, with
            // a client height of 600, an offset of 60 and a bottom block of 300, the comment gets
            // 240. With a bottom block of 500, it gets the minimum of 110 and the content scrolls.
            int commentHeight = Math.Max(CommentMinHeight,
                ClientSize.Height - (top - scrollY) - bottomBlock);
            _comment.SetBounds(Inset, top, width, commentHeight);
            top = _comment.Bottom + 2;

            _counter.SetBounds(Inset, top, width, CounterHeight);
            top = _counter.Bottom + Gap;

            _includeLogs.SetBounds(Inset, top, width, OptionHeight);
            top = _includeLogs.Bottom + 2;
            // Each hint and preview button is indented 24 px under its checkbox.
            _logsHint.SetBounds(Inset + 24, top, width - 24,
                LabelMeasure.Height(_logsHint, width - 24));
            top = _logsHint.Bottom + 6;

            // The preview button is as wide as the row but no wider than 280.
            _preview.SetBounds(Inset + 24, top, Math.Min(PreviewWidth, width - 24), PreviewHeight);
            top = _preview.Bottom + Gap;

            _includeScreenshot.SetBounds(Inset, top, width, OptionHeight);
            top = _includeScreenshot.Bottom + 2;
            _screenshotHint.SetBounds(Inset + 24, top, width - 24,
                LabelMeasure.Height(_screenshotHint, width - 24));
            top = _screenshotHint.Bottom + 6;

            _previewScreenshot.SetBounds(Inset + 24, top,
                Math.Min(PreviewWidth, width - 24), PreviewHeight);
            top = _previewScreenshot.Bottom + Gap;

            _alwaysSent.SetBounds(Inset, top, width,
                LabelMeasure.Height(_alwaysSent, width));
            top = _alwaysSent.Bottom + Inset;

            // Total content height in unscrolled coordinates. Width 0 means no horizontal
            // scrolling is requested.
            AutoScrollMinSize = new Size(0, top - scrollY);
        }
    }
}
