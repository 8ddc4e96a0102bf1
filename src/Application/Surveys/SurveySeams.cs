/*
 * Declares what the survey flow needs from outside: per-workstation memory of each survey (times
 * shown, answered, snoozed until a UTC time, answers held as pending until cleared), and a
 * presenter that shows a survey to the operator and reports the outcome asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace InvoiceAI.Application.Surveys
{
    /// <summary>What this workstation remembers about each survey.</summary>
    public interface ISurveyState
    {
        int ShownCount(string surveyId);
        bool IsAnswered(string surveyId);
        bool IsSnoozed(string surveyId, DateTime nowUtc);
        void Snooze(string surveyId, DateTime untilUtc);
        void RecordShown(string surveyId);
        void MarkAnswered(string surveyId);
        void SavePending(string surveyId, IReadOnlyList<SurveyAnswer> answers);
        IReadOnlyList<PendingSurveyResponse> Pending();
        void ClearPending(string surveyId);
    }

    /// <summary>Puts a survey in front of the operator.</summary>
    public interface ISurveyPresenter
    {
        Task<SurveyPresentation> PresentAsync(SurveyDefinition survey);
    }
}
