using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace InvoiceAI.Application.Matching
{
    /// <summary>
    /// Cuts names into the tokens the matcher compares. A token is a run of letters and digits,
    /// lowercased; everything else separates tokens. A point or comma between two digits stays
    /// inside the number as a point ("2,5" and "2.5" are one token), an apostrophe between two
    /// letters is dropped ("м'ясо" is "мясо"), and a word followed by a point is abbreviated.
    /// </summary>
    internal static class MatchText
    {
        public static IReadOnlyList<NameToken> Tokenize(string name)
        {
            var tokens = new List<NameToken>();
            if (string.IsNullOrWhiteSpace(name)) return tokens;

            var text = name.ToLowerInvariant();
            var i = 0;
            while (i < text.Length)
            {
                if (!char.IsLetterOrDigit(text[i]))
                {
                    i++;
                    continue;
                }
                var token = new StringBuilder();
                for (; i < text.Length; i++)
                {
                    if (char.IsLetterOrDigit(text[i])) token.Append(text[i]);
                    else if (Between(text, i, ReadyFeatures.IsDigit) && (text[i] == '.' || text[i] == ',')) token.Append('.');
                    else if (!(Between(text, i, char.IsLetter) && IsApostrophe(text[i]))) break;
                }
                var word = token.ToString();
                var isWord = word.All(char.IsLetter);
                tokens.Add(new NameToken(word, isWord, word.Any(IsCyrillic), isWord && i < text.Length && text[i] == '.'));
            }
            return tokens;
        }

        public static bool IsCyrillic(char ch)
        {
            // The Cyrillic block and its supplement (Ukrainian, Belarusian and other letters).
            return ch >= '\u0400' && ch <= '\u052F';
        }

        private static bool Between(string text, int index, System.Func<char, bool> kind)
        {
            return index > 0 && index + 1 < text.Length && kind(text[index - 1]) && kind(text[index + 1]);
        }

        private static bool IsApostrophe(char ch)
        {
            return ch == '\'' || ch == '\u2019' || ch == '\u02BC';
        }
    }
}
