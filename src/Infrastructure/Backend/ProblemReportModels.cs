/*
 * Holds the Newtonsoft.Json shapes for problem reports, their replies, and surveys with their
 * answers. Each property is bound to an explicit JSON name, so renaming a C# property leaves the
 * wire format unchanged.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace InvoiceAI.Infrastructure.Backend
{
    internal sealed class ProblemReportRequestPayload
    {
        [JsonProperty("comment")]
        public string Comment { get; set; }

        [JsonProperty("origin")]
        public string Origin { get; set; }

        [JsonProperty("errorSummary")]
        public string ErrorSummary { get; set; }

        [JsonProperty("osVersion")]
        public string OsVersion { get; set; }

        [JsonProperty("culture")]
        public string Culture { get; set; }

        [JsonProperty("lastDocumentId")]
        public string LastDocumentId { get; set; }

        [JsonProperty("logs")]
        public string Logs { get; set; }

        /// <summary>
        /// Only the screenshot is dropped when null; every other report field is written even when
        /// null, so a missing comment or log goes out as an explicit null.
        /// </summary>
        [JsonProperty("screenshot", NullValueHandling = NullValueHandling.Ignore)]
        public string Screenshot { get; set; }
    }

    internal sealed class ProblemReportCreatedPayload
    {
        [JsonProperty("id")]
        public string Id { get; set; }
    }

    internal sealed class ReportReplyPayload
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        [JsonProperty("reply")]
        public string Reply { get; set; }

        /// <summary>
        /// A non-nullable DateTimeOffset, so a reply that lacks this field deserializes to
        /// default(DateTimeOffset) rather than null.
        /// </summary>
        [JsonProperty("repliedAt")]
        public DateTimeOffset RepliedAt { get; set; }
    }

    internal sealed class ReportReplySeenPayload
    {
        /// <summary>
        /// Uses the same non-nullable timestamp type as ReportReplyPayload.RepliedAt.
        /// </summary>
        [JsonProperty("repliedAt")]
        public DateTimeOffset RepliedAt { get; set; }
    }

    internal sealed class SurveyQuestionPayload
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("prompt")]
        public string Prompt { get; set; }

        [JsonProperty("required")]
        public bool Required { get; set; }

        [JsonProperty("multiple")]
        public bool Multiple { get; set; }

        [JsonProperty("allowComment")]
        public bool AllowComment { get; set; }

        [JsonProperty("allowContact")]
        public bool AllowContact { get; set; }

        /// <summary>
        /// Starts as an empty list, so a question built in code serializes an empty array rather
        /// than null.
        /// </summary>
        [JsonProperty("choices")]
        public List<string> Choices { get; set; } = new List<string>();
    }

    internal sealed class SurveyPayload
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("intro")]
        public string Intro { get; set; }

        /// <summary>
        /// Left out when null; a survey without this field reads back as null, not zero.
        /// </summary>
        [JsonProperty("maxShows", NullValueHandling = NullValueHandling.Ignore)]
        public int? MaxShows { get; set; }

        /// <summary>
        /// Unlike the question's choices, this has no initializer and stays null unless it is set
        /// or read from JSON.
        /// </summary>
        [JsonProperty("questions")]
        public List<SurveyQuestionPayload> Questions { get; set; }
    }

    /// <summary>
    /// Only questionId is always written. Score, choices, text and contact are each dropped when
    /// null, so an answer carries just the parts that were given. Here choices are integers, unlike
    /// the string choices on a question.
    /// </summary>
    internal sealed class SurveyAnswerPayload
    {
        [JsonProperty("questionId")]
        public string QuestionId { get; set; }

        [JsonProperty("score", NullValueHandling = NullValueHandling.Ignore)]
        public int? Score { get; set; }

        [JsonProperty("choices", NullValueHandling = NullValueHandling.Ignore)]
        public List<int> Choices { get; set; }

        [JsonProperty("text", NullValueHandling = NullValueHandling.Ignore)]
        public string Text { get; set; }

        [JsonProperty("contact", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Contact { get; set; }
    }

    internal sealed class SurveyAnswersPayload
    {
        /// <summary>
        /// Starts empty, so a payload with no answers added still serializes an empty array rather
        /// than null.
        /// </summary>
        [JsonProperty("answers")]
        public List<SurveyAnswerPayload> Answers { get; set; } = new List<SurveyAnswerPayload>();
    }
}
