using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Application.AliasDictionary;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Matching
{
    /// <summary>
    /// The organization's own alias dictionary as a source of matches.
    ///
    /// After the inner matcher has run, the record for the supplier and the
    /// line's name is looked up, and the catalog product it names is attached
    /// as the <see cref="ParsedLine.DictionaryHit"/>. How it acts on that comes
    /// from the dictionary's own <see cref="AliasMode"/>:
    /// - in <b>Suggest</b> mode the hit is also presented: a ready record takes
    ///   the line unless it already matched exactly; otherwise the product is
    ///   offered among the suggestions, and a line without a firm match gets
    ///   it as a suspicious one;
    /// - in other modes that look up, only the hit is attached;
    /// - in modes that do not look up, nothing happens.
    ///
    /// Names are compared in <see cref="NameKey"/> form.
    /// </summary>
    public sealed class AliasAssistedMatcher : ILineMatcher
    {
        readonly ILineMatcher _inner;
        readonly NomenclatureMatcher _catalog;
        readonly AliasDictionary.IAliasSource _source;
        readonly Func<string> _supplierName;

        public AliasAssistedMatcher(ILineMatcher inner, NomenclatureMatcher catalog,
            AliasDictionary.IAliasSource source, Func<string> supplierName)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _supplierName = supplierName ?? throw new ArgumentNullException(nameof(supplierName));
        }

        public void Match(ParsedLine line, Guid? supplierId)
        {
            // The inner matcher runs first so that the dictionary can override its result or sit
            // below it.
            _inner.Match(line, supplierId);

            // A manual choice is never touched, not even its DictionaryHit.
            if (line.ManuallySelected)
                return;

            // Every pass starts from "no hint": a document is parsed again after
            // a catalog reload, and a stale hint must not outlive the dictionary
            // that produced it.
            line.DictionaryHit = null;

            var mode = _source.Mode;
            if (!AliasModes.LooksUp(mode))
                return;

            // The supplier name is read anew for every line.
            var record = _source.TargetFor(NameKey.Of(_supplierName()), NameKey.Of(line.Name));
            if (record == null)
                return;

            // The record names a product; the catalog decides which one it is.
            var hit = _catalog.FindDecisive(record.Name);
            // A name the catalog cannot settle on one product gives no hit.
            if (hit == null)
                return;

            var candidate = hit.Value.Key;
            // The catalog's score is clamped to 0–100.
            var aliasHit = new AliasHit { ProductId = candidate.Id, Name = candidate.Name, Score = Math.Max(0, Math.Min(100, hit.Value.Value)) };
            line.DictionaryHit = aliasHit;

            if (mode == AliasMode.Suggest)
                Present(line, candidate, aliasHit, record.Ready);
        }

        void Present(ParsedLine line, CatalogProduct product, AliasHit hit, bool ready)
        {
            var currentId = line.MatchedProductId;
            if (currentId == product.Id)
            {
                // Already on this product: a firm match, or a record that is not
                // ready, leaves the line as it is.
                if (IsFirm(line) || !ready)
                    return;
            }

            // A ready record takes the line unless it already matched exactly.
            if (ready && line.Kind != MatchKind.Exact)
            {
                // The line becomes a Fuzzy match at the hit's score, and the product heads the
                // suggestions as ready.
                Assign(line, product, hit.Score, MatchKind.Fuzzy);
                Insert(line, hit, 0, hit.Score, ready: true);
                return;
            }

            // Anything else stays below the matcher's threshold.
            var score = Math.Min(hit.Score, _catalog.Threshold - 1);

            // Below the threshold a hit of 95 with a threshold of 80 becomes 79, so it never reads
            // as firm.
            if (IsFirm(line))
            {
                // A firm match keeps its place; the dictionary's product goes
                // under it.
                Insert(line, hit, position: 1, score, ready: false);
                return;
            }

            // With no firm match the dictionary's product takes the line, but only as a suspicious
            // match.
            Assign(line, product, score, MatchKind.Suspicious);
            Insert(line, hit, position: 0, score, ready: false);
        }

        static bool IsFirm(ParsedLine line)
        {
            return line.Kind == MatchKind.Exact || line.Kind == MatchKind.Fuzzy || line.Kind == MatchKind.Auto;
        }

        static void Assign(ParsedLine line, CatalogProduct product, int score, MatchKind kind)
        {
            line.MatchedProductId = product.Id;
            line.MatchedProductName = product.Name;
            line.MatchedProductGroupName = product.GroupName;
            line.MatchScore = score;
            line.Kind = kind;
        }

        /// <summary>
        /// Puts the dictionary's product at <paramref name="position"/>, clamped
        /// to the list, drops any earlier entry for it and keeps at most three
        /// suggestions.
        /// </summary>
        static void Insert(ParsedLine line, AliasHit hit, int position, int score, bool ready)
        {
            var list = line.Suggestions ?? new List<MatchSuggestion>();
            // Each product appears in the suggestions only once.
            list.RemoveAll(item => item.ProductId == hit.ProductId);
            // Position 1 in an empty list becomes 0.
            list.Insert(Math.Min(position, list.Count), new MatchSuggestion
            {
                ProductId = hit.ProductId,
                Name = hit.Name,
                Score = score,
                Source = SuggestionSource.Dictionary,
                Ready = ready
            });
            // Keeping three may drop the inner matcher's last suggestion.
            if (list.Count > 3)
                list.RemoveRange(3, list.Count - 3);
            // A fresh copy is stored, whether the list was new or the line's own.
            line.Suggestions = list.ToList();
        }
    }
}
