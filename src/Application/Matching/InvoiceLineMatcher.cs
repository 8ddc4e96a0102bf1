using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Matching
{
    /// <summary>
    /// Matches a line from what the supplier's earlier invoices taught, then from the catalog.
    ///
    /// A line the operator chose by hand is never touched. With a supplier, a product remembered
    /// for the line's supplier code, else for its printed name, takes the line as a certain
    /// (learned) match if it is still in the catalog. Otherwise the catalog ranks the name with
    /// the supplier's own products preferred, and a product remembered for a similar name is
    /// offered among the suggestions. Without a supplier the catalog alone ranks the name.
    /// </summary>
    public sealed class InvoiceLineMatcher : ILineMatcher
    {
        readonly NomenclatureMatcher _matcher;
        readonly IProductMemory _memory;

        public InvoiceLineMatcher(NomenclatureMatcher matcher, IProductMemory memory)
        {
            _matcher = matcher ?? throw new ArgumentNullException(nameof(matcher));
            _memory = memory ?? throw new ArgumentNullException(nameof(memory));
        }

        public void Match(ParsedLine line, Guid? supplierId)
        {
            if (line.ManuallySelected)
                return;

            var remembered = supplierId.HasValue ? Remembered(line, supplierId.Value) : null;
            if (remembered != null)
            {
                Assign(line, remembered);
                return;
            }

            // Whatever memory placed on the line before (another supplier, another name) is gone.
            line.LearnedMatch = false;
            if (!supplierId.HasValue)
            {
                _matcher.Match(line, null);
                return;
            }
            _matcher.Match(line, _memory.ProductsOf(supplierId.Value));
            Offer(line, _memory.FindProductBySimilarName(supplierId.Value, line.Name));
        }

        /// <summary>
        /// The supplier code outranks the printed name. A remembered product that is no longer in
        /// the catalog is no answer.
        /// </summary>
        CatalogProduct Remembered(ParsedLine line, Guid supplierId)
        {
            var byCode = _memory.FindProductBySupplierCode(supplierId, line.SupplierCode);
            var product = byCode.HasValue ? _matcher.Find(byCode.Value) : null;
            if (product != null)
                return product;
            var byName = _memory.FindProductByName(supplierId, line.Name);
            return byName.HasValue ? _matcher.Find(byName.Value) : null;
        }

        static void Assign(ParsedLine line, CatalogProduct product)
        {
            line.MatchedProductId = product.Id;
            line.MatchedProductName = product.Name;
            line.MatchedProductGroupName = product.GroupName;
            line.MatchScore = 100;
            line.Kind = MatchKind.Exact;
            line.LearnedMatch = true;
            line.Suggestions = new List<MatchSuggestion> { Suggest(product, 100, ready: true) };
        }

        /// <summary>
        /// Puts the recalled product right under the leader, unless the ranking already offers
        /// it, and keeps the list at <see cref="NomenclatureMatcher.SuggestionCount"/>.
        /// </summary>
        void Offer(ParsedLine line, RecalledProduct recalled)
        {
            var product = recalled == null ? null : _matcher.Find(recalled.ProductId);
            if (product == null || line.Suggestions.Any(item => item.ProductId == product.Id))
                return;
            line.Suggestions.Insert(Math.Min(1, line.Suggestions.Count), Suggest(product, recalled.Score, ready: false));
            if (line.Suggestions.Count > NomenclatureMatcher.SuggestionCount)
                line.Suggestions.RemoveRange(NomenclatureMatcher.SuggestionCount, line.Suggestions.Count - NomenclatureMatcher.SuggestionCount);
        }

        static MatchSuggestion Suggest(CatalogProduct product, int score, bool ready)
        {
            return new MatchSuggestion
            {
                ProductId = product.Id,
                Name = product.Name,
                Score = score,
                Source = SuggestionSource.Memory,
                Ready = ready
            };
        }
    }
}
