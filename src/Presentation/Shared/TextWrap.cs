using System;
using System.Collections.Generic;
using System.Text;

namespace InvoiceAI.Presentation.Shared
{
    internal static class TextWrap
    {
        /// <summary>
        /// Ширина строки по умолчанию
        /// </summary>
        public const int DialogWidth = 80;

        /// <summary>
        /// Переносит текст по словам. CRLF приводится к LF, разбор идёт построчно:
        /// пустая строка сохраняется, а слово длиннее ширины не разрывается и занимает строку целиком
        /// </summary>
        public static string Wrap(string text, int width = DialogWidth)
        {
            // Null text yields an empty string rather than an exception.
            if (text == null) return "";

            var lines = new List<string>();
            foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
            {
                lines.AddRange(WrapLine(paragraph, width));
            }

            return string.Join("\n", lines);
        }

        private static IEnumerable<string> WrapLine(string paragraph, int width)
        {
            // Runs of spaces collapse and leading or trailing spaces are dropped. Only spaces
            // separate words; tabs do not.
            var words = paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                // A blank or all-space line is kept as one empty line.
                yield return "";
                yield break;
            }

            var current = new StringBuilder();
            foreach (var word in words)
            {
                // The 1 accounts for the joining space. At width 10, "hello" + "world" needs 11,
                // so it breaks. The Length > 0 check keeps an overlong word on a line of its own
                // instead of emitting an empty line.
                if (current.Length > 0 && current.Length + 1 + word.Length > width)
                {
                    yield return current.ToString();
                    current.Clear();
                }
                if (current.Length > 0) current.Append(' ');
                current.Append(word);
            }
            yield return current.ToString();
        }
    }
}
