using System;

namespace InvoiceAI.Application.Feedback
{
    public enum FeedbackSendOutcome
    {
        Delivered,
        Rejected,
        RetryLater,
    }

    /// <summary>
    /// What one transmission attempt came to.
    /// </summary>
    public sealed class FeedbackSendResult
    {
        /// <summary>
        /// Private, so a result only comes from the three factories, each fixing which fields go
        /// with which outcome.
        /// </summary>
        private FeedbackSendResult(FeedbackSendOutcome outcome, TimeSpan? retryAfter, string detail)
        {
            Outcome = outcome;
            RetryAfter = retryAfter;
            // Detail is never null, so a log line can use it without a check.
            Detail = detail ?? "";
        }

        public FeedbackSendOutcome Outcome { get; }

        /// <summary>How long to wait before retrying, when it is known.</summary>
        public TimeSpan? RetryAfter { get; }

        /// <summary>What was learned — for the log, not the operator.</summary>
        public string Detail { get; }

        public static FeedbackSendResult Delivered()
        {
            return new FeedbackSendResult(FeedbackSendOutcome.Delivered, null, null);
        }

        public static FeedbackSendResult Rejected(string detail)
        {
            return new FeedbackSendResult(FeedbackSendOutcome.Rejected, null, detail);
        }

        /// <summary>
        /// A null wait means none was known, and the caller picks its own delay.
        /// </summary>
        public static FeedbackSendResult RetryLater(string detail, TimeSpan? retryAfter = null)
        {
            return new FeedbackSendResult(FeedbackSendOutcome.RetryLater, retryAfter, detail);
        }
    }
}
