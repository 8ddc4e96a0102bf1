/*
 * Submits an image as an OCR job for the configured organization and polls the job until it
 * reaches a terminal state. Polling waits two seconds between requests by default and gives up
 * five minutes after submission. A job whose status is "failed" throws with the server's message,
 * and any other terminal job is returned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Localization;

namespace InvoiceAI.Application.Recognition
{
    /// <summary>
    /// Submits an image to the recognition service and polls the job until it finishes,
    /// fails or runs past the deadline.
    /// </summary>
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
            _pollInterval = pollInterval ?? TimeSpan.FromSeconds(2);
            _deadline = deadline ?? TimeSpan.FromMinutes(5);
        }

        public async Task<OcrJobResult> RecognizeAsync(
            byte[] image, string fileName, string mimeType, CancellationToken ct)
        {
            var job = await _client.SubmitOcrJobAsync(_organizationId, image, fileName, mimeType)
                .ConfigureAwait(false);
            // The deadline starts once the submit call has returned, so the upload time does not
            // count against it.
            var deadline = DateTime.UtcNow.Add(_deadline);

            while (!job.IsTerminal)
            {
                // The deadline is checked before each wait, so the final poll can run up to one
                // interval past it. The token only cancels the delay, not the client calls.
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException(Strings.Get("Recognition_TimedOut"));
                }

                await Task.Delay(_pollInterval, ct).ConfigureAwait(false);
                job = await _client.GetOcrJobAsync(_organizationId, job.Id).ConfigureAwait(false);
            }

            if (job.Status == "failed")
            {
                throw new InvalidOperationException(job.ErrorMessage ?? Strings.Get("Recognition_Failed"));
            }

            return job;
        }
    }
}
