using System;
using System.Linq;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Application.Matching;
using Newtonsoft.Json;

namespace InvoiceAI.Application.Feedback
{
    /// <summary>
    /// Records one finished form into the queue that the feedback endpoint receives.
    /// </summary>
    /// <remarks>
    /// Consent-gated through the injected <see cref="IFeedbackGate"/>. When the organisation has
    /// not agreed nothing is built — not even into the queue for later. With no known
    /// organisation nothing is recorded either.
    /// </remarks>
    public sealed class MatchFeedbackRecorder
    {
        private readonly IFeedbackGate _gate;
        private readonly IFeedbackQueue _queue;
        private readonly IFeedbackWake _wake;

        public MatchFeedbackRecorder(IFeedbackGate gate, IFeedbackQueue queue, IFeedbackWake wake)
        {
            _gate = gate ?? throw new ArgumentNullException(nameof(gate));
            _queue = queue ?? throw new ArgumentNullException(nameof(queue));
            _wake = wake ?? throw new ArgumentNullException(nameof(wake));
        }

        /// <summary>Writes one queue item per payload, then kicks the transmitter.</summary>
        /// <returns>The number of lines queued.</returns>
        public int Record(string organizationId, FeedbackSubmission submission)
        {
            try
            {
                // Consent is checked before anything is built, so a declined organisation costs no
                // work and leaves nothing queued.
                if (string.IsNullOrWhiteSpace(organizationId) || submission == null || !_gate.IsEnabled(organizationId))
                {
                    return 0;
                }
                var payloads = MatchFeedbackBuilder.Build(submission);
                foreach (var payload in payloads)
                {
                    // One queue item per payload, so a split invoice is queued as several items
                    // under the same organisation.
                    _queue.Enqueue(organizationId, JsonConvert.SerializeObject(payload));
                }
                // An invoice with no usable line queues nothing and wakes nothing.
                if (payloads.Count > 0)
                {
                    _wake.Wake();
                }
                // Counts lines, not payloads: 1,201 lines in three payloads return 1201.
                return payloads.Sum(payload => payload.Lines.Count);
            }
            catch (Exception ex)
            {
                // One form failing to record must never cost the operator the invoice he is
                // trying to finish.
                AppLog.Warn("Feedback", "could not record the matching feedback", ex);
                // A failure reports 0, the same as nothing recorded.
                return 0;
            }
        }
    }
}
