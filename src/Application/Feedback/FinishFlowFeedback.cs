using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Application.Matching;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Feedback
{
    /// <summary>
    /// Everything the finish flow knows once «Сохранить» has been pressed and the confirmation
    /// answered, handed to the builder in one step.
    /// </summary>
    public sealed class FeedbackSubmission
    {
        public Guid InvoiceId { get; set; }
        public string SupplierName { get; set; }
        public string PluginVersion { get; set; }
        public string MatcherVersion { get; set; }
        public int? DictionaryVersion { get; set; }
        public SessionFigures Session { get; set; }

        /// <summary>Every line of the invoice, for the figures.</summary>
        public IReadOnlyList<ParsedLine> AllLines { get; set; }

        /// <summary>The lines that were handed to Syrve this session, numbered and all.</summary>
        public IReadOnlyList<ParsedLine> SentLines { get; set; }

        /// <summary>The catalogue, for the units of the products actually chosen.</summary>
        public Func<Guid, CatalogProduct> FindProduct { get; set; }
    }

    /// <summary>
    /// Turns a finished form into the payloads that feed the matching hit-rate statistic.
    /// </summary>
    public static class MatchFeedbackBuilder
    {
        /// <summary>The largest number of lines one payload carries.</summary>
        public const int MaxLinesPerPayload = 500;

        private const int MaxActiveSeconds = 86400;
        private const int MaxCounter = 100000;

        private static readonly TimeSpan LongestSession = TimeSpan.FromDays(6);

        /// <summary>
        /// Expects Session, AllLines and SentLines to be set. A missing one throws, which the
        /// recorder catches and logs.
        /// </summary>
        public static IReadOnlyList<MatchFeedbackPayload> Build(FeedbackSubmission submission)
        {
            var supplierKey = NameKey.Of(submission.SupplierName);
            if (supplierKey.Length == 0)
            {
                // Without a supplier the lines cannot be told apart from anyone else's names.
                return new MatchFeedbackPayload[0];
            }
            // Every line of the invoice is numbered here, sent or not. The payload lines below
            // take their LineNo from FeedbackLineNo.
            AssignLineNumbers(submission.AllLines);

            // Lines the classifier or ToLine reject drop out here, so the line numbers in a
            // payload can have gaps.
            var lines = submission.SentLines
                .Select(line => ToLine(line, submission.FindProduct, submission.DictionaryVersion.HasValue))
                .Where(line => line != null)
                .ToList();
            // Built once and shared by every payload of the invoice.
            var session = ToSession(submission);

            var payloads = new List<MatchFeedbackPayload>();
            // Example: 1,201 usable lines give payloads of 500, 500 and 201, each repeating the
            // session figures. With no usable line, no payload is built at all.
            for (var i = 0; i < lines.Count; i += MaxLinesPerPayload)
            {
                payloads.Add(new MatchFeedbackPayload
                {
                    InvoiceId = submission.InvoiceId,
                    SupplierKey = supplierKey,
                    PluginVersion = submission.PluginVersion ?? "",
                    MatcherVersion = submission.MatcherVersion ?? "",
                    DictionaryVersion = submission.DictionaryVersion,
                    Session = session,
                    Lines = lines.Skip(i).Take(MaxLinesPerPayload).ToList(),
                });
            }
            return payloads;
        }

        /// <summary>
        /// Gives every line a number, keeping the ones it already had.
        /// </summary>
        /// <remarks>
        /// It has to be the *same* number on every handoff of the session, so numbers already
        /// given are never changed and new ones continue after the highest.
        /// </remarks>
        public static void AssignLineNumbers(IReadOnlyList<ParsedLine> lines)
        {
            // Example: with existing numbers 1, 2 and 5, two unnumbered lines get 6 and 7. An
            // empty list starts at 1, gaps are never filled, and zero or negative counts as
            // unnumbered.
            var next = lines.Select(line => line.FeedbackLineNo).DefaultIfEmpty(0).Max() + 1;
            foreach (var line in lines.Where(line => line.FeedbackLineNo <= 0))
            {
                line.FeedbackLineNo = next++;
            }
        }

        /// <returns>Null for a line no side of the exchange can use.</returns>
        private static FeedbackLinePayload ToLine(
            ParsedLine line,
            Func<Guid, CatalogProduct> findProduct,
            bool dictionaryLookedUp)
        {
            var classified = DecisionClassifier.Classify(line);
            // A blank printed name, or a blank chosen name, leaves nothing to compare, so the line
            // is dropped.
            var name = (line.Name ?? "").Trim();
            if (classified == null || name.Length == 0 || string.IsNullOrWhiteSpace(line.MatchedProductName))
            {
                return null;
            }
            // MatchedProductId has a value here, because Classify returns null for a line without
            // one.
            var chosenProduct = findProduct != null ? findProduct(line.MatchedProductId.Value) : null;
            return new FeedbackLinePayload
            {
                LineNo = line.FeedbackLineNo,
                PrintedName = name,
                SupplierCode = (line.SupplierCode ?? "").Trim(),
                Unit = (line.SourceUnit ?? line.Unit ?? "").Trim(),
                Suggestions = (line.Suggestions ?? new List<MatchSuggestion>())
                    .Take(3).Select(ToSuggestion).ToList(),
                Chosen = new FeedbackChosenPayload
                {
                    ProductId = line.MatchedProductId.Value,
                    Name = line.MatchedProductName,
                    Group = line.MatchedProductGroupName ?? (chosenProduct == null ? "" : chosenProduct.GroupName ?? ""),
                    Unit = chosenProduct == null ? "" : chosenProduct.MainUnitName ?? "",
                },
                Decision = classified.WireName,
                PickedRank = classified.PickedRank,
                Edits = Math.Max(0, Math.Min(line.Edits, MaxCounter)),
                UsedSearch = line.OperatorChoice != null && line.OperatorChoice.UsedSearch,
                DictionaryHit = dictionaryLookedUp ? ToDictionaryHit(line.DictionaryHit) : null,
            };
        }

        private static FeedbackDictionaryHitPayload ToDictionaryHit(AliasHit hit)
        {
            // An entry without a product or a name counts as no hit.
            if (hit == null || hit.ProductId == Guid.Empty || string.IsNullOrWhiteSpace(hit.Name))
            {
                return null;
            }
            return new FeedbackDictionaryHitPayload
            {
                ProductId = hit.ProductId,
                Name = hit.Name,
                Score = Math.Max(0, Math.Min(hit.Score, 100)),
            };
        }

        private static FeedbackSuggestionPayload ToSuggestion(MatchSuggestion suggestion)
        {
            return new FeedbackSuggestionPayload
            {
                ProductId = suggestion.ProductId,
                Name = suggestion.Name ?? "",
                Score = Math.Max(0, Math.Min(suggestion.Score, 100)),
                Source = SourceName(suggestion.Source),
                Kind = suggestion.Ready ? "ready" : "review",
            };
        }

        private static string SourceName(SuggestionSource source)
        {
            switch (source)
            {
                case SuggestionSource.Memory: return "memory";
                case SuggestionSource.Code: return "code";
                case SuggestionSource.Dictionary: return "dictionary";
                // Any source not listed here is reported as "text".
                default: return "text";
            }
        }

        private static FeedbackSessionPayload ToSession(FeedbackSubmission submission)
        {
            var session = submission.Session;
            // ToUniversalTime treats a time of Kind Unspecified as local time, so the tracker's
            // clock should give UTC values with Kind Utc.
            var savedAt = session.SavedAt.ToUniversalTime();
            var receivedAt = session.ResultReceivedAt.ToUniversalTime();
            if (receivedAt > savedAt)
            {
                // A clock that stepped back could make the session start after it ended.
                receivedAt = savedAt;
            }
            // Example: a save 8 days after the result arrived is reported as starting 6 days
            // before the save.
            if (savedAt - receivedAt > LongestSession)
            {
                // A session is never reported as longer than the longest one allowed.
                receivedAt = savedAt - LongestSession;
            }
            return new FeedbackSessionPayload
            {
                ResultReceivedAt = DateTime.SpecifyKind(receivedAt, DateTimeKind.Utc),
                SavedAt = DateTime.SpecifyKind(savedAt, DateTimeKind.Utc),
                ActiveSeconds = (int)Math.Max(
                    0, Math.Min(Math.Round(session.ActiveTime.TotalSeconds), 86400)),
                Lines = Math.Min(submission.AllLines.Count, MaxCounter),
                LinesEdited = Math.Min(submission.AllLines.Count(line => line.Edits > 0), MaxCounter),
                LinesDeleted = Math.Max(0, Math.Min(session.LinesDeleted, MaxCounter)),
                LinesAdded = Math.Max(0, Math.Min(session.LinesAdded, MaxCounter)),
                ManualSearches = Math.Max(0, Math.Min(session.ManualSearches, MaxCounter)),
            };
        }
    }
}
