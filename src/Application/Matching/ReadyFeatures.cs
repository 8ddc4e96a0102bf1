using System;
using System.Collections.Generic;

namespace InvoiceAI.Application.Matching
{
    /// <summary>
    /// One ranked nomenclature candidate: its name and how well it scored.
    /// </summary>
    public sealed class ReadyCandidate
    {
        public ReadyCandidate(string name, int score)
        {
            Name = name;
            Score = score;
        }

        public string Name { get; }
        public int Score { get; }
    }

    /// <summary>
    /// The numeric shape of a ready verdict: the top scores, the best score's margin over the
    /// next and whether that margin is a tie, the word counts of the printed name and the best
    /// candidate, how much of the printed name is digits or Latin, and whether it is a single word.
    /// </summary>
    public static class ReadyFeatures
    {
        /// <summary>
        /// This is fixed at 80, independent of the matcher's settable Threshold.
        /// </summary>
        public const int ReadyScore = 80;

        /// <summary>
        /// Two scores this close or closer are treated as a tie.
        /// </summary>
        public const int TieMargin = 2;

        private const int MaxScore = 100;
        private const int ShownCount = 3;
        private const int ExtraWordCap = 5;

        /// <summary>
        /// The feature order here must list the same keys that Compute fills.
        /// </summary>
        public static readonly IReadOnlyList<string> Names = new[]
        {
            "s1", "s2", "s3", "margin", "step80", "tie",
            "printedWords", "candidateWords", "extraWords", "digitWords", "latinWords", "singleWord"
        };

        public static IReadOnlyDictionary<string, double> Compute(
            string printedName, IReadOnlyList<ReadyCandidate> candidates)
        {
            // Null candidates give all-zero scores, and missing slots beyond the count stay 0.
            candidates = candidates ?? new ReadyCandidate[0];
            var scores = new int[ShownCount];
            for (var i = 0; i < candidates.Count && i < ShownCount; i++)
                scores[i] = Clamp(candidates[i].Score, 0, MaxScore);

            var printed = Stats(NameKey.Of(printedName));
            var candidate = candidates.Count > 0
                ? Stats(NameKey.Of(candidates[0].Name))
                : default(WordStats);
            // The tie test uses the clamped scores.
            var tie = candidates.Count > 1 && scores[0] - scores[1] <= TieMargin;
            // With 9 candidate words and 2 printed words, extraWords is capped at 5, giving 1.0. A
            // name with zero words gives Log(1) = 0.
            return new Dictionary<string, double>
            {
                ["s1"] = scores[0] / 100.0,
                ["s2"] = scores[1] / 100.0,
                ["s3"] = scores[2] / 100.0,
                ["margin"] = (scores[0] - scores[1]) / 100.0,
                ["step80"] = scores[0] >= ReadyScore ? 1 : 0,
                ["tie"] = tie ? 1 : 0,
                ["printedWords"] = Math.Log(1 + printed.Words),
                ["candidateWords"] = Math.Log(1 + candidate.Words),
                ["extraWords"] = Clamp(candidate.Words - printed.Words, -ExtraWordCap, ExtraWordCap) / (double)ExtraWordCap,
                ["digitWords"] = Share(printed.DigitWords, printed.Words),
                ["latinWords"] = Share(printed.LatinWords, printed.Words),
                ["singleWord"] = printed.Words == 1 ? 1 : 0
            };
        }

        private static WordStats Stats(string key)
        {
            var stats = new WordStats();
            // Words are split only on spaces after normalization by NameKey.Of.
            foreach (var word in key.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                stats.Words++;
                var latin = false;
                var cyrillic = false;
                var digits = false;
                foreach (var ch in word)
                {
                    // A word with any digit counts as a digit word even if it also has letters.
                    if (IsDigit(ch)) digits = true;
                    else if (MatchText.IsCyrillic(ch)) cyrillic = true;
                    else if (IsLatin(ch)) latin = true;
                }
                if (digits) stats.DigitWords++;
                // A Latin word must contain no Cyrillic character.
                if (latin && !cyrillic) stats.LatinWords++;
            }
            return stats;
        }

        internal static bool IsDigit(char ch) { return ch >= '0' && ch <= '9'; }

        internal static bool IsLatin(char ch)
        {
            // This covers lowercase a–z and code points 0xDF–0x24F, excluding the division sign
            // 0xF7.
            return (ch >= 'a' && ch <= 'z') || (ch >= 0xDF && ch <= 0x24F && ch != 0xF7);
        }

        /// <summary>
        /// A name with no words yields 0 rather than NaN.
        /// </summary>
        private static double Share(int part, int whole) { return whole == 0 ? 0 : (double)part / whole; }

        private static int Clamp(int value, int low, int high) { return Math.Max(low, Math.Min(high, value)); }

        private struct WordStats
        {
            public int Words;
            public int DigitWords;
            public int LatinWords;
        }
    }
}
