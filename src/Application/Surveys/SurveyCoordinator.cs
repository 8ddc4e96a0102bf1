using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Diagnostics = InvoiceAI.Application.Diagnostics;

namespace InvoiceAI.Application.Surveys
{
    /// <summary>
    /// What happens once a telemetry reply has been read: the open survey is
    /// fetched and shown, and an answered one is put on the way back — after any
    /// that an earlier restart interrupted. One at a time; a second reply asking
    /// again while one is running is ignored.
    /// </summary>
    public sealed class SurveyCoordinator
    {
        /// <summary>How long a postponed survey stays away.</summary>
        public static readonly TimeSpan SnoozeFor = TimeSpan.FromDays(3);

        readonly Func<ISurveyTransport> _transport;
        readonly ISurveyState _state;
        readonly ISurveyPresenter _presenter;
        readonly Func<bool> _canPresent;
        readonly Func<DateTime> _utcNow;
        /// <summary>
        /// This lives only as long as the instance. A survey found once is not fetched or shown
        /// again by this coordinator, even if later replies name it.
        /// </summary>
        readonly HashSet<string> _offered = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// 1 while an offer is running and 0 otherwise, changed only through Interlocked.
        /// </summary>
        int _busy;

        public SurveyCoordinator(Func<ISurveyTransport> transport, ISurveyState state, ISurveyPresenter presenter, Func<bool> canPresent, Func<DateTime> utcNow = null)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
            _canPresent = canPresent ?? throw new ArgumentNullException(nameof(canPresent));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <param name="pendingSurveyId">The survey the last telemetry reply
        /// answered with, absent when none was open.</param>
        public async Task OfferAsync(string pendingSurveyId)
        {
            // Exchange sets the flag and returns its old value. A call that finds 1 returns at
            // once, so it is dropped rather than queued.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try
            {
                var transport = _transport();
                // Without a transport nothing is sent, and saved answers stay pending for a later
                // call.
                if (transport == null) return;

                // Saved answers go first, even when the reply names no survey.
                await FlushPendingAsync(transport).ConfigureAwait(false);
                if (string.IsNullOrEmpty(pendingSurveyId)) return;

                await PresentAsync(transport, pendingSurveyId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A survey is a convenience; a failure in its plumbing never
                // becomes one on the operator's screen.
                Diagnostics.AppLog.Warn("Survey", "the survey could not be offered", ex);
            }
            finally
            {
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        async Task PresentAsync(ISurveyTransport transport, string surveyId)
        {
            // Local state is checked before the network, so a survey already answered, offered or
            // snoozed costs no fetch.
            if (_offered.Contains(surveyId) || _state.IsAnswered(surveyId) || _state.IsSnoozed(surveyId, _utcNow()) || !_canPresent())
                return;

            var fetched = await transport.GetAsync(surveyId).ConfigureAwait(false);
            if (fetched.Outcome != SurveyFetchOutcome.Found) return;

            var survey = fetched.Survey;
            // The id is added only after a successful fetch. NotAvailable or RetryLater lets a
            // later reply try it again; a survey that has used up its showings is not fetched
            // again.
            _offered.Add(surveyId);

            // A survey capped at N showings is not put up again once it has used
            // them.
            if (survey.MaxShows != null && _state.ShownCount(surveyId) >= survey.MaxShows.Value)
                return;

            // The showing is counted before the dialog opens.
            _state.RecordShown(surveyId);
            var presentation = await _presenter.PresentAsync(survey).ConfigureAwait(false);

            // A postponed survey is skipped for three days. NotShown sets no snooze and saves no
            // answer.
            if (presentation.Outcome == SurveyPresentationOutcome.Postponed)
                _state.Snooze(surveyId, _utcNow() + SnoozeFor);
            if (presentation.Outcome != SurveyPresentationOutcome.Answered) return;

            await SubmitAsync(transport, surveyId, presentation.Answers).ConfigureAwait(false);
        }

        /// <summary>The answer is kept the moment the operator finishes, before
        /// the network sees it, and given up on only once the server has taken
        /// it: a submit that must be retried keeps the pair to be repeated. A
        /// refusal is dropped rather than repeated forever.</summary>
        async Task SubmitAsync(ISurveyTransport transport, string surveyId, IReadOnlyList<SurveyAnswer> answers)
        {
            // The answer is marked and saved before the send, so a failure or restart leaves it
            // for FlushPendingAsync, and the survey is not asked again.
            _state.MarkAnswered(surveyId);
            _state.SavePending(surveyId, answers);

            var submitted = await transport.SubmitAsync(surveyId, answers).ConfigureAwait(false);
            if (submitted.Outcome == SurveySubmitOutcome.RetryLater) return;
            if (submitted.Outcome == SurveySubmitOutcome.Rejected)
                Diagnostics.AppLog.Warn("Survey", "the answers were refused and dropped: " + submitted.Detail);
            // Both Delivered and Rejected end here, and either one clears the saved pair.
            _state.ClearPending(surveyId);
        }

        /// <summary>Order is kept and the first failure stops the pass: a restart
        /// that finds the network down again picks the rest up next time rather
        /// than repeating what already went through.</summary>
        async Task FlushPendingAsync(ISurveyTransport transport)
        {
            foreach (var pending in _state.Pending())
            {
                var submitted = await transport.SubmitAsync(pending.SurveyId, pending.Answers).ConfigureAwait(false);
                // This return ends the whole pass; later entries stay saved in their order.
                if (submitted.Outcome == SurveySubmitOutcome.RetryLater) return;
                if (submitted.Outcome == SurveySubmitOutcome.Rejected)
                    Diagnostics.AppLog.Warn("Survey", "saved answers were refused and dropped: " + submitted.Detail);
                _state.ClearPending(pending.SurveyId);
            }
        }
    }
}
