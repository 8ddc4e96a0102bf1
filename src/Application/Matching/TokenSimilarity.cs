using System;
using System.Collections.Generic;

namespace InvoiceAI.Application.Matching
{
    /// <summary>
    /// Token-vs-token string similarity used by blank-row company matching.  Ratios are
    /// memoised so repeated comparisons of the same token pair are computed once.
    /// </summary>
    internal sealed class TokenSimilarity
    {
        /// <summary>Dropped wholesale at this size so memory cannot grow without bound.</summary>
        private const int CacheLimit = 1000000;

        /// <summary>Gestalt score of a one-letter abbreviation form against its full name.</summary>
        private const int AbbreviationScore = 90;

        private readonly Dictionary<(string, string), int> _ratios =
            new Dictionary<(string, string), int>();

        /// <summary>
        /// Best similarity of two tokens: the edit ratio, lifted to
        /// <see cref="AbbreviationScore"/> when one side is an initial of the other regardless
        /// of which side holds it.  Returns <c>0</c> when the score does not reach
        /// <paramref name="noiseFloor"/>, so a word that no token plausibly shortens
        /// contributes nothing.
        /// </summary>
        public int Between(NameToken first, NameToken second, int noiseFloor = 0)
        {
            var ratio = Ratio(first.Text, second.Text);
            // The abbreviation must be flagged Abbreviated and be a strict ordinal prefix of a
            // longer token. Two equal texts get only their edit ratio.
            if (Abbreviates(first, second) || Abbreviates(second, first))
            {
                ratio = Math.Max(ratio, AbbreviationScore);
            }

            // The abbreviation lift comes before the floor, so an abbreviation passes any floor up
            // to 90.
            return ratio >= noiseFloor ? ratio : 0;
        }

        private static bool Abbreviates(NameToken abbreviation, NameToken full)
        {
            return abbreviation.Abbreviated && full.Text.Length > abbreviation.Text.Length
                && full.Text.StartsWith(abbreviation.Text, StringComparison.Ordinal);
        }

        private int Ratio(string first, string second)
        {
            int cached;
            // Keys are ordered pairs, so (a, b) and (b, a) are cached separately.
            if (_ratios.TryGetValue((first, second), out cached))
            {
                return cached;
            }

            // The whole cache is cleared at once; cleared ratios are simply computed again.
            if (_ratios.Count >= CacheLimit)
            {
                _ratios.Clear();
            }

            var result = EditDistance.Ratio(first, second);
            _ratios[(first, second)] = result;
            return result;
        }
    }
}
