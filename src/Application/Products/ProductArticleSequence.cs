using System;
using System.Collections.Generic;
using System.Linq;

namespace InvoiceAI.Application.Products
{
    /// <summary>
    /// Новые артикулы в одном счёте: следующий порядковый после уже занятых
    /// и выданных в этом же счёте.
    ///
    /// Порядковым считается артикул из одних цифр. Длинный порядковый —
    /// инвентарный номер основного средства, его не трогают.
    /// </summary>
    public sealed class ProductArticleSequence
    {
        /// <summary>Ширина по умолчанию.</summary>
        public const int DefaultWidth = 5;

        /// <summary>До восьми цифр — складские порядковые; длиннее — инвентарный номер.</summary>
        public const int LongestSequentialArticle = 8;

        private readonly int _width;
        private long _last;
        private readonly HashSet<string> _taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public ProductArticleSequence(IEnumerable<string> existing)
        {
            // Starting below zero lets any existing number, even 0, win the first comparison; with
            // none, _last becomes 0 and the first article is 00001.
            long last = -1;
            var width = DefaultWidth;
            foreach (var article in (existing ?? Enumerable.Empty<string>()).Select(item => item?.Trim())
                .Where(item => !string.IsNullOrEmpty(item)))
            {
                // Only digit-only articles of at most eight characters count, so long.Parse below
                // cannot fail or overflow.
                if (!IsSequential(article)) continue;

                var number = long.Parse(article);
                // The highest number sets the width, and its widest spelling wins a tie: after
                // "00042" and "43" the next article is "44".
                if (number > last || (number == last && article.Length > width))
                {
                    last = number;
                    width = article.Length; // «03» впереди «3»
                }
            }

            _last = Math.Max(last, 0);
            _width = width;
        }

        /// <summary>Следующий свободный порядковый артикул.</summary>
        public string Next()
        {
            string article;
            do
            {
                _last++;
                // The D format pads but never cuts, so past 99999 at width 5 the article grows to
                // 100000.
                article = _width > 0 ? _last.ToString("D" + _width) : _last.ToString();
            } while (_taken.Contains(article));

            return article;
        }

        /// <summary>Выданный в этом счёте артикул не выдаётся второй раз.</summary>
        public void Take(string article)
        {
            // Articles are stored trimmed; Next compares its own output against them.
            if (!string.IsNullOrWhiteSpace(article)) _taken.Add(article.Trim());
        }

        private static bool IsSequential(string article)
        {
            return article.Length <= LongestSequentialArticle && article.All(character => character >= '0' && character <= '9');
        }
    }
}
