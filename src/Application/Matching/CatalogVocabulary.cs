using System;
using System.Collections.Generic;
using System.Linq;

namespace InvoiceAI.Application.Matching
{
    /// <summary>
    /// What the loaded catalog knows about its own words: how rare each of them
    /// is, as a smoothed IDF over the catalog's products, and whether some
    /// product has a word that a token denotes — as itself, or as the
    /// written-out form of an abbreviation.
    ///
    /// The scans are linear in the number of words and deliberately kept
    /// simple rather than indexed.
    /// </summary>
    internal sealed class CatalogVocabulary
    {
        /// <summary>
        /// Similarity at or above which one token is said to denote the same
        /// thing as another.
        /// </summary>
        const int RecognizedSimilarity = 70;

        /// <summary>
        /// Shortest a word has to be for one that starts with it to count as
        /// the same word — "Долгот" is "Долгоиграющих", "печен" is "печенье",
        /// while «шт» starting «штука» would equate the units of two different
        /// products.
        /// </summary>
        const int MinimumTruncatedLength = 4;

        readonly TokenSimilarity _similarity;
        readonly int _productCount;
        readonly Dictionary<string, double> _idf;
        readonly List<NameToken> _words;

        public CatalogVocabulary(IReadOnlyCollection<IReadOnlyList<NameToken>> productNames, TokenSimilarity similarity)
        {
            _similarity = similarity;
            _productCount = productNames.Count;

            // Document frequency per spelling, counted once per product even
            // when its name repeats a word.
            var frequencies = new Dictionary<string, int>();
            foreach (var name in productNames)
            {
                // Each spelling is counted once per product.
                foreach (var text in new HashSet<string>(name.Select(token => token.Text)))
                    frequencies[text] = frequencies.TryGetValue(text, out var seen) ? seen + 1 : 1;
            }
            // N=9 and df=4 give 1 + ln(10/5) ≈ 1.69. A word in all 9 products gives 1 + ln 1 = 1.
            _idf = frequencies.ToDictionary(entry => entry.Key, entry => SmoothIdf(_productCount, entry.Value));

            // One token per spelling, an abbreviated one where the catalog has it.
            _words = productNames
                .SelectMany(name => name)
                .GroupBy(token => token.Text)
                .Select(group => group.OrderByDescending(token => token.Abbreviated).First())
                .ToList();
        }

        /// <summary>
        /// Rarity of one text: 1 + ln((N + 1) / (df + 1)) over the catalog's
        /// products. A text no product has gets the rarity of a document
        /// frequency of zero.
        /// </summary>
        public double Idf(string text)
        {
            // An unknown text is the rarest possible: with N=9 it is 1 + ln 10 ≈ 3.30.
            return _idf.TryGetValue(text, out var idf) ? idf : SmoothIdf(_productCount, documentFrequency: 0);
        }

        /// <summary>
        /// Whether something in the catalog can be the thing this token denotes
        /// — as itself, or as the written-out form of what an import abbreviated.
        /// </summary>
        public bool Recognizes(NameToken token)
        {
            // Every call scans all the catalog's words.
            return _words.Any(word => _similarity.Between(token, word, 0) >= RecognizedSimilarity || IsStartOf(token, word));
        }

        static bool IsStartOf(NameToken token, NameToken word)
        {
            // Only word tokens count, the catalog word must be strictly longer, and the comparison
            // is ordinal, so case matters.
            return token.IsWord
                && token.Text.Length >= MinimumTruncatedLength
                && word.Text.Length > token.Text.Length
                && word.Text.StartsWith(token.Text, StringComparison.Ordinal);
        }

        static double SmoothIdf(int productCount, int documentFrequency)
        {
            // df never exceeds N, so the ratio is at least 1 and the rarity never falls below 1;
            // the +1 keeps df=0 from dividing by zero.
            return 1.0 + Math.Log((productCount + 1.0) / (documentFrequency + 1.0));
        }
    }
}
