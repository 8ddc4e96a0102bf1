/*
 * Sends an image to the backend as an OCR job for one organization, then polls that job until it
 * reaches a terminal state. It waits a fixed interval between polls and gives up with a
 * TimeoutException once a deadline passes. A job ending with status "failed" is raised as an
 * exception carrying the job's own error message when it has one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using InvoiceAI.Infrastructure.Backend;

namespace InvoiceAI.Application.Recognition
{
    public sealed class OcrRecognitionService
    {
        private readonly BackendClient _client;
        private readonly string _organizationId;
        private readonly TimeSpan _pollInterval;
        private readonly TimeSpan _deadline;

        public OcrRecognitionService(
            BackendClient client,
            string organizationId,
            TimeSpan? pollInterval = null,
            TimeSpan? deadline = null)
        {
            _client = client;
            _organizationId = organizationId;
            // By default it polls every 2 seconds and gives up after 5 minutes.
            _pollInterval = pollInterval ?? TimeSpan.FromSeconds(2);
            _deadline = deadline ?? TimeSpan.FromMinutes(5);
        }

        /// <summary>Submits an image and waits for a terminal OCR-job state.</summary>
        public async Task<OcrJobResult> RecognizeAsync(
            byte[] image, string fileName, string mimeType, CancellationToken ct)
        {
            OcrJobResult job = await _client.SubmitOcrJobAsync(
                _organizationId, image, fileName, mimeType).ConfigureAwait(false);

            // The deadline counts from when the submit call returned and is checked before each
            // wait, so the last poll can land up to one interval after it.
            DateTime deadline = DateTime.UtcNow.Add(_deadline);
            while (!job.IsTerminal)
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException(Localization.Strings.Get("Recognition_TimedOut"));

                // Cancellation is observed only during this wait, because the submit and poll
                // calls here are not given the token.
                await Task.Delay(_pollInterval, ct).ConfigureAwait(false);
                job = await _client.GetOcrJobAsync(_organizationId, job.Id)
                    .ConfigureAwait(false);
            }

            // Only the exact lowercase status "failed" throws; any other terminal status is
            // returned to the caller unchanged.
            if (job.Status == "failed")
                throw new InvalidOperationException(
                    job.ErrorMessage ?? Localization.Strings.Get("Recognition_Failed"));

            return job;
        }
    }
}
