using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using InvoiceAI.Application.Surveys;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Settings;

namespace InvoiceAI.Infrastructure.Surveys
{
    /// <summary>Both survey operations share the backend's configured origin and the organisation's key.</summary>
    internal sealed class BackendSurveyTransport : ISurveyTransport
    {
        private readonly BackendClient _client;

        public BackendSurveyTransport(BackendClient client)
        {
            _client = client;
        }

        public Task<SurveyFetchResult> GetAsync(string surveyId) => _client.GetSurveyAsync(surveyId);

        public Task<SurveySubmitResult> SubmitAsync(string surveyId, IReadOnlyList<SurveyAnswer> answers) =>
            _client.PostSurveyResponseAsync(surveyId, answers);
    }

    internal static class BackendSurveyTarget
    {
        /// <summary>Resolved per call, so changed backend settings are picked up; null when there are none.</summary>
        public static Func<ISurveyTransport> For(Func<string> companyId) => () =>
        {
            // companyId is read on every call, so a change of organisation or settings applies to
            // the next transport built.
            var settings = ConnectedBackend.SettingsFor(companyId());
            // Null when the organisation has no backend settings, so callers get no transport
            // rather than one with an empty origin.
            return settings == null
                ? null
                : new BackendSurveyTransport(new BackendClient(settings.BackendBaseUrl, settings.OrganizationApiKey, null));
        };
    }
}
