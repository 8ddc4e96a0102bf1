using System;
using System.Threading.Tasks;
using InvoiceAI.Application.Diagnostics;

namespace InvoiceAI.Application.ProblemReports
{
    /// <summary>Что внутри обращения — одно на обе кнопки.</summary>
    public sealed class ProblemReportDraft
    {
        public string Comment { get; set; } = "";

        public bool IncludeLogs { get; set; }

        public byte[] Screenshot { get; set; }

        public ProblemReportOrigin Origin { get; set; }

        /// <summary>Двухстрочная сводка, когда обращение собралось на ошибке.</summary>
        public string ErrorSummary { get; set; } = "";
    }

    /// <summary>То, что уйдёт на сервер, собранное к отправке.</summary>
    public sealed class ProblemReportPayload
    {
        public string Comment { get; set; }

        public string Origin { get; set; }

        public string ErrorSummary { get; set; }

        public string OsVersion { get; set; }

        public string Culture { get; set; }

        public string LastDocumentId { get; set; }

        public string Logs { get; set; }

        public byte[] Screenshot { get; set; }
    }

    public sealed class ScreenshotImage
    {
        public ScreenshotImage(byte[] bytes, int width, int height)
        {
            // Bytes is never null, which the size check in CaptureScreenshot relies on.
            Bytes = bytes ?? throw new ArgumentNullException(nameof(bytes));
            Width = width;
            Height = height;
        }

        public byte[] Bytes { get; }

        public int Width { get; }

        public int Height { get; }
    }

    /// <summary>Журнал под подпись: последние минуты и размер того, что уйдёт.</summary>
    public sealed class LogSnapshot
    {
        public LogSnapshot(string text, int lineCount, int byteCount)
        {
            // Text is never null, so readers need no check.
            Text = text ?? "";
            LineCount = lineCount;
            ByteCount = byteCount;
        }

        public string Text { get; }

        public int LineCount { get; }

        public int ByteCount { get; }

        public static readonly LogSnapshot Empty = new LogSnapshot("", 0, 0);
    }

    /// <summary>Чем сервер ответил на обращение.</summary>
    public sealed class ProblemReportSendResult
    {
        private ProblemReportSendResult(ProblemReportSendOutcome outcome, string detail)
        {
            Outcome = outcome;
            Detail = detail ?? "";
        }

        public ProblemReportSendOutcome Outcome { get; }

        /// <summary>Причина отказа — добавится к подписи на форме.</summary>
        public string Detail { get; }

        public bool IsSent => Outcome == ProblemReportSendOutcome.Sent;

        /// <summary>
        /// On success the server's report id is carried in Detail.
        /// </summary>
        public static ProblemReportSendResult Sent(string reportId = null) => new ProblemReportSendResult(ProblemReportSendOutcome.Sent, reportId);

        public static ProblemReportSendResult Refused(string detail = null) => new ProblemReportSendResult(ProblemReportSendOutcome.Refused, detail);

        public static ProblemReportSendResult RateLimited(string detail = null) => new ProblemReportSendResult(ProblemReportSendOutcome.RateLimited, detail);

        public static ProblemReportSendResult TooLarge(string detail = null) => new ProblemReportSendResult(ProblemReportSendOutcome.TooLarge, detail);

        public static ProblemReportSendResult Unreachable(string detail = null) => new ProblemReportSendResult(ProblemReportSendOutcome.Unreachable, detail);

        public static ProblemReportSendResult NotConnected(string detail = null) => new ProblemReportSendResult(ProblemReportSendOutcome.NotConnected, detail);
    }

    /// <summary>
    /// Обращение об ошибке — от окна до сервера, без WinForms.
    ///
    /// Логи берутся свежими на момент нажатия «Отправить», а не с кнопкой
    /// «Об ошибке»: всё, что произошло после её появления, туда уже попало.
    /// А подпись по-прежнему показывает, что уйдёт — поэтому предварительный
    /// снимок есть отдельно и только читает.
    /// </summary>
    public sealed class ProblemReportService
    {
        /// <summary>Ограничение сервера — его и проверяет окно до отправки.</summary>
        public const int MaxCommentLength = 2000;

        /// <summary>
        /// 1 MiB, which is 1,048,576 bytes.
        /// </summary>
        public const int MaxScreenshotBytes = 1024 * 1024;

        private readonly ILogSource _logs;
        private readonly Func<IProblemReportTransport> _transport;
        private readonly IEnvironmentInfo _environment;
        private readonly Func<string> _lastDocumentId;
        private readonly IScreenshotSource _screenshots;

        public ProblemReportService(
            ILogSource logs,
            Func<IProblemReportTransport> transport,
            IEnvironmentInfo environment,
            Func<string> lastDocumentId,
            IScreenshotSource screenshots = null)
        {
            _logs = logs ?? throw new ArgumentNullException(nameof(logs));
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
            // Without a provider the last document id is sent empty.
            _lastDocumentId = lastDocumentId ?? (() => "");
            _screenshots = screenshots;
        }

        /// <summary>
        /// Снимок окна, над которым собирают обращение.
        /// </summary>
        public ScreenshotImage CaptureScreenshot()
        {
            // With no capture source there is never a screenshot to offer.
            if (_screenshots == null) return null;

            try
            {
                var image = _screenshots.Capture();
                // An oversized image is dropped whole, not scaled down.
                if (image != null && image.Bytes.Length > MaxScreenshotBytes)
                {
                    // Сервер такой не берёт — лучше не предлагать, чем принять и потерять.
                    AppLog.Warn("Report", "the screenshot is larger than the server takes and is not offered", null);
                    return null;
                }

                return image;
            }
            catch (Exception exception)
            {
                // A failed capture is only logged, and the dialog goes on without a screenshot.
                AppLog.Warn("Report", "the window could not be captured", exception);
                return null;
            }
        }

        /// <summary>
        /// То, что с кнопкой появится в подписи, — отдельно от отправки:
        /// пользователь ещё только открывает диалог, и окну нужен размер
        /// уже сейчас, чтобы показать, сколько над ним готовится уйти.
        ///
        /// Читает тот же источник, что и отправка, но не оставляет снимка.
        /// </summary>
        public LogSnapshot PreviewLogs()
        {
            try
            {
                // A null read and a failing read both come back as the empty snapshot.
                return _logs.Read() ?? LogSnapshot.Empty;
            }
            catch (Exception exception)
            {
                AppLog.Warn("Report", "the log could not be read for the preview", exception);
                return LogSnapshot.Empty;
            }
        }

        /// <summary>Та же проверка, что и на сервере — до подключения.</summary>
        public static ProblemReportProblem Check(ProblemReportDraft draft)
        {
            // A null draft or comment counts as empty. The limit applies after trimming, so
            // surrounding spaces never push a comment over 2000.
            var comment = (draft?.Comment ?? "").Trim();
            if (comment.Length == 0) return ProblemReportProblem.CommentMissing;
            if (comment.Length > MaxCommentLength) return ProblemReportProblem.CommentTooLong;
            return ProblemReportProblem.None;
        }

        public async Task<ProblemReportSendResult> SendAsync(ProblemReportDraft draft)
        {
            // An invalid draft is refused before any transport is created, and passing this check
            // guarantees Comment is non-null below.
            if (Check(draft) != ProblemReportProblem.None) return ProblemReportSendResult.Refused("the report has no valid description");

            IProblemReportTransport transport;
            try
            {
                // The factory runs on every send, so the connection settings are read at that
                // moment; a failure here is reported as NotConnected, not Unreachable.
                transport = _transport();
            }
            catch (Exception exception)
            {
                AppLog.Warn("Report", "the connection settings could not be read", exception);
                return ProblemReportSendResult.NotConnected(exception.Message);
            }

            // A null transport is reported as NotConnected with no detail.
            if (transport == null) return ProblemReportSendResult.NotConnected();

            // Logs come from a fresh read at send time; a failed read sends empty logs rather than
            // failing the report. Any origin other than Error goes as "button", and an empty
            // screenshot goes as null.
            var payload = new ProblemReportPayload
            {
                Comment = draft.Comment.Trim(),
                Origin = draft.Origin == ProblemReportOrigin.Error ? "error" : "button",
                ErrorSummary = (draft.ErrorSummary ?? "").Trim(),
                OsVersion = _environment.OsVersion ?? "",
                Culture = _environment.Culture ?? "",
                LastDocumentId = _lastDocumentId() ?? "",
                Logs = draft.IncludeLogs ? PreviewLogs().Text : "",
                Screenshot = draft.Screenshot == null || draft.Screenshot.Length == 0 ? null : draft.Screenshot
            };

            try
            {
                // Because of ConfigureAwait(false) the result may arrive off the UI thread, so the
                // caller must marshal before touching the form.
                var result = await transport.SendAsync(payload).ConfigureAwait(false);
                AppLog.Info("Report", "the problem report was " + (result.IsSent ? "sent" : "not sent: " + result.Outcome));
                return result;
            }
            catch (Exception exception)
            {
                AppLog.Warn("Report", "the problem report could not be sent", exception);
                // Every exception from the transport becomes Unreachable, with its message as the
                // detail.
                return ProblemReportSendResult.Unreachable(exception.Message);
            }
        }
    }
}
