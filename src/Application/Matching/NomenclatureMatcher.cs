using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Matching
{
    /// <summary>
    /// Resolves invoice lines to catalog products. A remembered supplier code bound to a product
    /// still in the catalog always wins with score 100. Otherwise products are ranked by
    /// rarity-weighted word overlap.
    /// </summary>
    public sealed class NomenclatureMatcher
    {
        public const int SuggestionCount = 3;
        private const int SupplierAffinityBonus = 10;
        private const int AmbiguityMargin = 2;
        private const int UnrelatedWordFloor = 50;
        private const double UnrecognizedWordWeight = 0.25;

        /// <summary>
        /// Replaced after every load or add, so word rarity always reflects the whole current
        /// catalog.
        /// </summary>
        private CatalogVocabulary _vocabulary;

        public int Threshold { get; set; } = 80;
        public IReadyRule ReadyRule { get; set; }

        private readonly List<CatalogProduct> _products = new List<CatalogProduct>();
        private readonly Dictionary<Guid, IndexedProduct> _index = new Dictionary<Guid, IndexedProduct>();
        private readonly Dictionary<string, Guid> _bySupplierCode = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        private readonly TokenSimilarity _similarity = new TokenSimilarity();

        public NomenclatureMatcher()
        {
            // Builds an empty vocabulary so that ranking never sees a null one, even before any
            // products are loaded.
            RebuildVocabulary();
        }

        public IReadOnlyList<CatalogProduct> Products { get { return _products; } }

        public void LoadProducts(IEnumerable<CatalogProduct> products)
        {
            _products.Clear();
            _index.Clear();
            // Products that are null or have a blank name are skipped, so every indexed product
            // has a name to tokenize.
            if (products != null)
                foreach (var p in products.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name)))
                    Add(p);
            RebuildVocabulary();
        }

        public void AddProduct(CatalogProduct product)
        {
            // A product whose Id is already indexed is ignored. Each accepted add rebuilds the
            // whole vocabulary, so the cost of one add grows with the catalog size.
            if (product == null || string.IsNullOrWhiteSpace(product.Name) || _index.ContainsKey(product.Id)) return;
            Add(product);
            RebuildVocabulary();
        }

        public CatalogProduct Find(Guid productId)
        {
            IndexedProduct indexed;
            return _index.TryGetValue(productId, out indexed) ? indexed.Product : null;
        }

        public void RememberSupplierCode(string supplierCode, Guid productId)
        {
            if (string.IsNullOrWhiteSpace(supplierCode)) return;
            // A later call for the same code replaces the earlier binding. The product id is not
            // checked here.
            _bySupplierCode[supplierCode.Trim()] = productId;
        }

        public void LoadSupplierCodeMap(IDictionary<string, Guid> map)
        {
            _bySupplierCode.Clear();
            if (map == null) return;
            foreach (var kv in map) _bySupplierCode[kv.Key] = kv.Value;
        }

        public IDictionary<string, Guid> ExportSupplierCodeMap()
        {
            // Returns a copy that keeps case-insensitive keys, so caller edits don't reach the
            // matcher.
            return new Dictionary<string, Guid>(_bySupplierCode, StringComparer.OrdinalIgnoreCase);
        }

        public int SupplierCodeCount { get { return _bySupplierCode.Count; } }

        /// <summary>
        /// Scores every product against the name as-is, best first. <paramref name="name"/> is a
        /// document name or a typed query. <paramref name="preferredProductIds"/> receive a small
        /// bonus, capped at 100.
        /// </summary>
        public List<KeyValuePair<CatalogProduct, int>> RankCandidates(
            string name, int take = 20, ISet<Guid> preferredProductIds = null)
        {
            if (string.IsNullOrWhiteSpace(name) || _products.Count == 0)
                return new List<KeyValuePair<CatalogProduct, int>>();
            return Rank(name, preferredProductIds).Take(take).ToList();
        }

        /// <summary>
        /// The leader only if it passes the threshold and clearly leads.
        /// </summary>
        public KeyValuePair<CatalogProduct, int>? FindDecisive(string name)
        {
            // Two entries are enough for the tie test against the runner-up.
            var leaders = RankCandidates(name, take: 2);
            if (leaders.Count == 0) return null;
            // With Threshold 80, scores of 85 and 83 differ by 2, which is within the margin, so
            // there is no decisive match.
            if (leaders[0].Value < Threshold || IsTie(leaders)) return null;
            return leaders[0];
        }

        public void Match(ParsedLine line, ISet<Guid> preferredProductIds = null)
        {
            // Resets every output first, so an early return never leaves a previous match on the
            // line.
            line.MatchedProductId = null;
            line.MatchedProductName = null;
            line.MatchedProductGroupName = null;
            line.MatchScore = 0;
            line.Kind = MatchKind.None;
            line.Suggestions = new List<MatchSuggestion>();

            Guid byCode;
            if (!string.IsNullOrWhiteSpace(line.SupplierCode)
                && _bySupplierCode.TryGetValue(line.SupplierCode.Trim(), out byCode))
            {
                var bound = Find(byCode);
                // A code bound to a product no longer in the catalog falls back to ranking by
                // name.
                if (bound != null)
                {
                    Assign(line, bound, 100, MatchKind.Exact);
                    line.Suggestions.Add(Suggest(bound, 100, SuggestionSource.Code, ready: true));
                    return;
                }
            }

            // The line stays with Kind None and no suggestions.
            if (string.IsNullOrWhiteSpace(line.Name) || _products.Count == 0) return;

            var ranked = Rank(line.Name, preferredProductIds).Take(SuggestionCount).ToList();
            // The list cannot be empty here because the catalog was checked to be non-empty above.
            var leader = ranked[0];
            // When a ReadyRule is set, it fully replaces the built-in threshold-and-tie test.
            var ready = ReadyRule != null
                ? ReadyRule.IsReady(line.Name, ranked.Select(entry =>
                    new ReadyCandidate(entry.Key.Name, entry.Value)).ToList())
                : leader.Value >= Threshold && !IsTie(ranked);
            Assign(line, leader.Key, leader.Value, ready ? MatchKind.Auto : MatchKind.Suspicious);
            for (var i = 0; i < ranked.Count; i++)
                line.Suggestions.Add(Suggest(ranked[i].Key, ranked[i].Value, SuggestionSource.Text, i == 0 && ready));
        }

        private static MatchSuggestion Suggest(CatalogProduct product, int score, SuggestionSource source, bool ready)
        {
            return new MatchSuggestion
            {
                ProductId = product.Id,
                Name = product.Name,
                Score = score,
                Source = source,
                Ready = ready
            };
        }

        private static bool IsTie(IReadOnlyList<KeyValuePair<CatalogProduct, int>> leaders)
        {
            // Scores of 90 and 88 are a tie, while 90 and 87 are not.
            return leaders.Count > 1 && leaders[0].Value - leaders[1].Value <= AmbiguityMargin;
        }

        /// <summary>
        /// Weighted similarity between two names (see <see cref="CatalogVocabulary"/>).
        /// <paramref name="needleName"/> is the name the weighting is based on.
        /// </summary>
        internal int WeightedSimilarity(string needleName, string candidateName)
        {
            return Score(Profile(MatchText.Tokenize(needleName)), MatchText.Tokenize(candidateName));
        }

        internal int ScoreCandidate(string needleName, CatalogProduct candidate, ISet<Guid> preferredProductIds)
        {
            return WithAffinity(WeightedSimilarity(needleName, candidate.Name), candidate, preferredProductIds);
        }

        private IEnumerable<KeyValuePair<CatalogProduct, int>> Rank(string name, ISet<Guid> preferredProductIds)
        {
            // The needle's weights are computed once and reused for every product.
            var needle = Profile(MatchText.Tokenize(name));
            return _products
                .Select(product => new KeyValuePair<CatalogProduct, int>(
                    product, WithAffinity(Score(needle, _index[product.Id].Tokens), product, preferredProductIds)))
                .OrderByDescending(entry => entry.Value)
                .ThenBy(entry => entry.Key.Name.Length)
                .ThenBy(entry => entry.Key.Name, StringComparer.Ordinal);
        }

        /// <summary>
        /// One name weighted once for every catalog row it is compared against: its tokens and
        /// their weights in the supplier vocabulary.
        /// </summary>
        private NeedleProfile Profile(IReadOnlyList<NameToken> tokens)
        {
            return new NeedleProfile(tokens, tokens.Select(WeightInName).ToList());
        }

        /// <summary>
        /// How much a word weighs in the name it belongs to: its full rarity, or a quarter of it
        /// when the vocabulary does not recognize the word.
        /// </summary>
        private double WeightInName(NameToken token)
        {
            // A word with rarity 2.0 that the vocabulary does not recognize weighs 0.5.
            return _vocabulary.Recognizes(token) ? _vocabulary.Idf(token.Text) : _vocabulary.Idf(token.Text) * UnrecognizedWordWeight;
        }

        /// <summary>
        /// Harmonic mean of weighted precision and recall of word overlap; precision alone when
        /// recall has nothing to compare.
        /// </summary>
        private int Score(NeedleProfile needle, IReadOnlyList<NameToken> candidate)
        {
            if (needle.Tokens.Count == 0 || candidate.Count == 0) return 0;
            var precision = Precision(needle, candidate);
            var recall = Recall(needle, candidate);
            // With no comparable candidate words, precision alone is the score.
            if (!recall.HasValue) return precision;
            // Precision 90 and recall 60 give 2·90·60/150 = 72.
            return precision + recall.Value != 0
                ? (int)Math.Round(2.0 * precision * recall.Value / (precision + recall.Value))
                : 0;
        }

        /// <summary>
        /// How much of the typed name the proposed product covers, weighted by the needle's word
        /// weights; weak word similarities below the noise floor count as nothing.
        /// </summary>
        private int Precision(NeedleProfile needle, IReadOnlyList<NameToken> candidate)
        {
            double weightedScore = 0, total = 0;
            for (var i = 0; i < needle.Tokens.Count; i++)
            {
                // The noise floor applies only here. Recall compares with a floor of 0.
                weightedScore += BestSimilarity(needle.Tokens[i], candidate, UnrelatedWordFloor) * needle.Weights[i];
                total += needle.Weights[i];
            }
            return Average(weightedScore, total);
        }

        /// <summary>
        /// How much of the proposed product the invoice line names, weighted by supplier
        /// rarity. Null when none of the proposed product's words can be compared.
        /// </summary>
        private int? Recall(NeedleProfile needle, IReadOnlyList<NameToken> candidate)
        {
            double weightedScore = 0, total = 0;
            var meaningful = false;
            // Only candidate words that the needle's script can compare take part, so
            // foreign-script words don't drag recall down.
            foreach (var token in candidate.Where(needle.Compares))
            {
                // Recall uses full rarity for every word, with no reduction for unrecognized
                // words.
                var rarity = _vocabulary.Idf(token.Text);
                weightedScore += BestSimilarity(token, needle.Tokens) * rarity;
                total += rarity;
                meaningful = true;
            }
            return meaningful ? Average(weightedScore, total) : (int?)null;
        }

        /// <summary>
        /// 0..100 a word earns from its best counterpart among the others.
        /// </summary>
        private int BestSimilarity(NameToken token, IReadOnlyList<NameToken> others, int noiseFloor = 0)
        {
            var best = 0;
            foreach (var other in others)
                best = Math.Max(best, _similarity.Between(token, other, noiseFloor));
            return best;
        }

        private static int Average(double weightedScore, double totalWeight)
        {
            // A zero total weight scores 0 instead of dividing by zero.
            return totalWeight > 0 ? (int)Math.Round(weightedScore / totalWeight) : 0;
        }

        private static int WithAffinity(int score, CatalogProduct candidate, ISet<Guid> preferredProductIds)
        {
            if (preferredProductIds == null || !preferredProductIds.Contains(candidate.Id)) return score;
            // A score of 95 with the bonus becomes 100, not 105.
            return Math.Min(100, score + SupplierAffinityBonus);
        }

        private void Add(CatalogProduct product)
        {
            _products.Add(product);
            // Product names are tokenized once here, and ranking reuses these tokens.
            _index[product.Id] = new IndexedProduct(product, MatchText.Tokenize(product.Name));
        }

        private void RebuildVocabulary()
        {
            // The vocabulary is built from indexed tokens, one entry per product Id.
            _vocabulary = new CatalogVocabulary(_index.Values.Select(indexed => indexed.Tokens).ToList(), _similarity);
        }

        private static void Assign(ParsedLine line, CatalogProduct product, int score, MatchKind kind)
        {
            line.MatchedProductId = product.Id;
            line.MatchedProductName = product.Name;
            line.MatchedProductGroupName = product.GroupName;
            line.MatchScore = score;
            line.Kind = kind;
        }

        private sealed class IndexedProduct
        {
            public IndexedProduct(CatalogProduct product, IReadOnlyList<NameToken> tokens)
            {
                Product = product;
                Tokens = tokens;
            }

            public CatalogProduct Product { get; }
            public IReadOnlyList<NameToken> Tokens { get; }
        }

        /// <summary>
        /// A name's tokens and their weights, computed once and scored against every candidate.
        /// </summary>
        private readonly struct NeedleProfile
        {
            private readonly bool _cyrillic;
            private readonly bool _mixed;

            public NeedleProfile(IReadOnlyList<NameToken> tokens, IReadOnlyList<double> weights)
            {
                Tokens = tokens;
                Weights = weights;
                // True when any needle token is Cyrillic.
                _cyrillic = tokens.Any(token => token.Cyrillic);
                // Mixed only when both Cyrillic and non-Cyrillic tokens are present.
                _mixed = _cyrillic && tokens.Any(token => !token.Cyrillic);
            }

            public IReadOnlyList<NameToken> Tokens { get; }
            public IReadOnlyList<double> Weights { get; }

            /// <summary>
            /// A candidate word counts in recall only if it is a word in the needle's script;
            /// a needle that mixes Cyrillic and Latin compares with any word.
            /// </summary>
            public bool Compares(NameToken candidate)
            {
                // Non-words never count. For a purely Latin needle, only non-Cyrillic words count.
                return candidate.IsWord && (_mixed || candidate.Cyrillic == _cyrillic);
            }
        }
    }
}
