using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace InvoiceAI.Application.Surveys
{
    /// <summary>
    /// The two things a survey needs from its server, and nothing about how the
    /// ask is worded, coloured or shaped — that moves with the survey, never with
    /// the client.
    /// </summary>
    public interface ISurveyTransport
    {
        /// <summary>The survey currently open for this agent, if any.</summary>
        Task<SurveyFetchResult> GetAsync(string surveyId);

        /// <summary>
        /// The result must be Delivered, Rejected or RetryLater. Only RetryLater keeps the answers
        /// saved for another try.
        /// </summary>
        Task<SurveySubmitResult> SubmitAsync(string surveyId, IReadOnlyList<SurveyAnswer> answers);
    }

    /// <summary>How a fetch ended. A survey that is not there to be answered is
    /// not a failure; it is <see cref="NotAvailable"/>.</summary>
    public enum SurveyFetchOutcome
    {
        Found,
        NotAvailable,
        /// <summary>
        /// The coordinator treats this like NotAvailable: it stops and does not mark the survey
        /// offered, so a later reply fetches it again.
        /// </summary>
        RetryLater,
    }

    /// <summary>How sending the answers ended.</summary>
    public enum SurveySubmitOutcome
    {
        Delivered,
        Rejected,
        RetryLater,
    }

    public sealed class SurveyFetchResult
    {
        /// <summary>
        /// Only the factories below build one, and only Found carries a survey.
        /// </summary>
        SurveyFetchResult(SurveyFetchOutcome outcome, SurveyDefinition survey, string detail)
        {
            Outcome = outcome;
            Survey = survey;
            // Detail is never null, so it can be added to log text as it is.
            Detail = detail ?? "";
        }

        public SurveyFetchOutcome Outcome { get; }
        public SurveyDefinition Survey { get; }
        public string Detail { get; }

        public static SurveyFetchResult Found(SurveyDefinition survey) => new SurveyFetchResult(SurveyFetchOutcome.Found, survey, null);
        public static SurveyFetchResult NotAvailable(string detail = null) => new SurveyFetchResult(SurveyFetchOutcome.NotAvailable, null, detail);
        public static SurveyFetchResult RetryLater(string detail = null) => new SurveyFetchResult(SurveyFetchOutcome.RetryLater, null, detail);
    }

    public sealed class SurveySubmitResult
    {
        SurveySubmitResult(SurveySubmitOutcome outcome, string detail)
        {
            Outcome = outcome;
            // Detail is never null, so it can be added to log text as it is.
            Detail = detail ?? "";
        }

        public SurveySubmitOutcome Outcome { get; }
        public string Detail { get; }

        /// <summary>Taken by the server.</summary>
        public static SurveySubmitResult Delivered() => new SurveySubmitResult(SurveySubmitOutcome.Delivered, null);

        /// <summary>
        /// The coordinator logs Detail and drops the answers, so they are never sent again.
        /// </summary>
        public static SurveySubmitResult Rejected(string detail = null) => new SurveySubmitResult(SurveySubmitOutcome.Rejected, detail);

        /// <summary>
        /// The coordinator keeps the answers saved and tries again on a later offer.
        /// </summary>
        public static SurveySubmitResult RetryLater(string detail = null) => new SurveySubmitResult(SurveySubmitOutcome.RetryLater, detail);
    }

    /// <summary>What the operator did with the ask. <see cref="NotShown"/> is a
    /// dialog that would not open — nothing to record and nothing to wake for.</summary>
    public enum SurveyPresentationOutcome
    {
        Answered,
        Postponed,
        NotShown,
    }

    public sealed class SurveyPresentation
    {
        SurveyPresentation(SurveyPresentationOutcome outcome, IReadOnlyList<SurveyAnswer> answers)
        {
            Outcome = outcome;
            Answers = answers;
        }

        public SurveyPresentationOutcome Outcome { get; }

        /// <summary>Non-null and non-empty only when <see cref="Outcome"/> is Answered.</summary>
        public IReadOnlyList<SurveyAnswer> Answers { get; }

        public static SurveyPresentation Answered(IReadOnlyList<SurveyAnswer> answers)
        {
            // An answered survey with no answers is refused here. SurveyDraft.IsComplete likewise
            // requires at least one answer.
            if (answers == null || answers.Count == 0)
                throw new ArgumentException("an answered survey carries at least one answer", nameof(answers));
            return new SurveyPresentation(SurveyPresentationOutcome.Answered, answers);
        }

        /// <summary>
        /// Answers is null for Postponed and NotShown.
        /// </summary>
        public static SurveyPresentation Postponed() => new SurveyPresentation(SurveyPresentationOutcome.Postponed, null);
        public static SurveyPresentation NotShown() => new SurveyPresentation(SurveyPresentationOutcome.NotShown, null);
    }

    /// <summary>
    /// Answers the operator finished and the server has not yet confirmed,
    /// kept until it has.
    /// </summary>
    public sealed class PendingSurveyResponse
    {
        public PendingSurveyResponse(string surveyId, IReadOnlyList<SurveyAnswer> answers)
        {
            SurveyId = surveyId;
            Answers = answers;
        }

        public string SurveyId { get; }
        public IReadOnlyList<SurveyAnswer> Answers { get; }
    }
}
