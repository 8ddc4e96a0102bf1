using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using InvoiceAI.Application.Diagnostics;

namespace InvoiceAI.Application.ProblemReports
{
    /// <summary>Ответ на обращение, как его показали на форме.</summary>
    public sealed class ReportReply
    {
        public ReportReply(string reportId, string comment, string text, DateTimeOffset repliedAt)
        {
            ReportId = reportId ?? "";
            Comment = comment ?? "";
            Text = text ?? "";
            RepliedAt = repliedAt;
        }

        public string ReportId { get; }

        /// <summary>Обращение целиком — форма показывает обе стороны переписки.</summary>
        public string Comment { get; }

        public string Text { get; }

        public DateTimeOffset RepliedAt { get; }
    }

    /// <summary>
    /// Спрашивает, есть ли ответ на обращение, показывает его и
    /// подтверждает серверу, что ответ прочитан.
    /// </summary>
    public sealed class ReportReplyCoordinator
    {
        private readonly Func<IReportReplyTransport> _transport;
        private readonly IReportReplyPresenter _presenter;
        private readonly Func<bool> _canPresent;
        private readonly Dictionary<string, DateTimeOffset> _unacknowledged = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        /// <summary>
        /// The flag is 1 while a check runs and 0 otherwise; it also guards _unacknowledged, which
        /// is not thread-safe.
        /// </summary>
        private int _busy;

        public ReportReplyCoordinator(Func<IReportReplyTransport> transport, IReportReplyPresenter presenter, Func<bool> canPresent)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
            _canPresent = canPresent ?? throw new ArgumentNullException(nameof(canPresent));
        }

        /// <summary>
        /// Проверяет ответ на обращение и ничего не делает, пока идёт
        /// проверка другого.
        /// </summary>
        public async Task OfferAsync(string reportId)
        {
            if (string.IsNullOrWhiteSpace(reportId)) return;
            // Exchange returns the previous value, so a call arriving while another runs returns
            // at once rather than waiting.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;

            try
            {
                var transport = _transport();
                if (transport == null) return;

                // A reply that was read but not yet acknowledged takes the whole call: it is only
                // acknowledged again, and nothing new is fetched.
                if (_unacknowledged.TryGetValue(reportId, out var repliedAt))
                {
                    if (await transport.MarkSeenAsync(reportId, repliedAt).ConfigureAwait(false))
                    {
                        // Ответ уже прочитан, повторять незачем.
                        _unacknowledged.Remove(reportId);
                    }

                    return;
                }

                // This is checked before fetching, so no reply is fetched that cannot be shown
                // now.
                if (!_canPresent()) return;

                var reply = await transport.GetAsync(reportId).ConfigureAwait(false);
                if (reply == null) return;

                // A reply that was not shown is not acknowledged, so it is offered again next
                // time.
                if (!await _presenter.PresentAsync(reply).ConfigureAwait(false)) return;

                // The pending entry is keyed by the id that was asked for, the same key the lookup
                // above uses.
                if (!await transport.MarkSeenAsync(reply.ReportId, reply.RepliedAt).ConfigureAwait(false))
                {
                    // Сеть пропала между ответом и подтверждением. Запоминаем время
                    // именно прочитанного ответа и подтвердим при следующем вызове.
                    _unacknowledged[reportId] = reply.RepliedAt;
                }
            }
            catch (Exception exception)
            {
                // Отсюда не создают ещё одно обращение об ошибке — только запись в журнал.
                AppLog.Warn("Report", "the answer to a report could not be offered", exception);
            }
            finally
            {
                // The flag is cleared in finally, so a failure or an early return never shuts out
                // later calls.
                Interlocked.Exchange(ref _busy, 0);
            }
        }
    }
}
