using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Matching
{
    /// <summary>
    /// What the line's drop-down shows at once: the catalog's best candidates,
    /// led by the product the dictionary suggested for the line when there is
    /// one, so that the list never contradicts the suggestion panel.
    /// </summary>
    public static class DropdownCandidates
    {
        /// <summary>
        /// <paramref name="take"/> rows, the product the dictionary proposed
        /// first. <paramref name="matcher"/> must be prepared.
        /// </summary>
        public static List<KeyValuePair<CatalogProduct, int>> For(ParsedLine line, NomenclatureMatcher matcher, int take)
        {
            var candidates = matcher.RankCandidates(line.Name, take, null);

            // Only the first suggestion from the dictionary leads the list.
            var suggestion = line.Suggestions?.FirstOrDefault(item => item.Source == SuggestionSource.Dictionary);
            // A suggested product that is no longer in the catalog leaves the plain ranking.
            var product = suggestion == null ? null : matcher.Find(suggestion.ProductId);
            if (product == null)
                return candidates;

            // Removing the product first keeps it from appearing twice.
            candidates.RemoveAll(item => item.Key.Id == product.Id);
            // It carries the suggestion's own score, which may be capped below the threshold,
            // rather than its rank.
            candidates.Insert(0, new KeyValuePair<CatalogProduct, int>(product, suggestion.Score));
            // The insertion can make take + 1 rows; the last one is dropped.
            return candidates.Take(take).ToList();
        }
    }
}
