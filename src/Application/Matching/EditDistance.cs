using System;

namespace InvoiceAI.Application.Matching
{
    /// <summary>
    /// Edit similarity of two strings on a 0..100 scale: the share of both strings that survives
    /// the fewest insertions and deletions turning one into the other (the indel ratio).
    /// </summary>
    internal static class EditDistance
    {
        /// <summary>
        /// 2 · LCS / (|first| + |second|), rounded: "молоко" and "молока" give 83. Two empty
        /// strings are equal (100).
        /// </summary>
        public static int Ratio(string first, string second)
        {
            var total = first.Length + second.Length;
            if (total == 0) return 100;

            // The longest common subsequence, one row of the table at a time.
            var previous = new int[second.Length + 1];
            var current = new int[second.Length + 1];
            for (var i = 1; i <= first.Length; i++)
            {
                for (var j = 1; j <= second.Length; j++)
                {
                    current[j] = first[i - 1] == second[j - 1]
                        ? previous[j - 1] + 1
                        : Math.Max(previous[j], current[j - 1]);
                }
                var swap = previous;
                previous = current;
                current = swap;
            }
            return (int)Math.Round(200.0 * previous[second.Length] / total);
        }
    }
}
