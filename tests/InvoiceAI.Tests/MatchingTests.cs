/*
 * Checks per-supplier name memory and line matching against real files in a per-instance temp
 * folder. InvoiceLearningStore learns confirmed lines, NomenclatureMatcher ranks a fixed
 * five-product catalogue, and AliasAssistedMatcher wrapped around InvoiceLineMatcher is the
 * matcher under test. Save does to memory what an invoice save does: it learns one manually
 * confirmed line for the shared supplier. The store's clock reads the mutable _now, so a test can
 * move time forward to expire entries. Dispose deletes the folder, and xUnit builds a new instance
 * for every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InvoiceAI.Application.History;
using InvoiceAI.Application.Matching;
using InvoiceAI.Application.OrgMemory;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.AliasDictionary;
using InvoiceAI.Infrastructure.Learning;
using InvoiceAI.Infrastructure.Storage;
using Xunit;

namespace InvoiceAI.Tests
{
    /// <summary>
    /// Name memory and line matching joined as the import tab joins them: the company's learning
    /// store, the catalog matcher, InvoiceLineMatcher wrapped in AliasAssistedMatcher.
    /// </summary>
    public sealed class MatchingTests : IDisposable
    {
        /// <summary>
        /// All entries are learned under this one supplier id, while each instance keeps its own
        /// storage folder.
        /// </summary>
        private static readonly Guid Supplier = Guid.NewGuid();
        /// <summary>
        /// The folder name is unique per instance, so stores opened by different tests never share
        /// files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "invoiceai-matching-" + Guid.NewGuid().ToString("N"));
        private readonly CatalogProduct _milk = new CatalogProduct(Guid.NewGuid(), "Молоко Ферма 2,5% 1л");
        private readonly CatalogProduct _milkLight = new CatalogProduct(Guid.NewGuid(), "Молоко Ферма 1,5% 1л");
        private readonly CatalogProduct _chocolate = new CatalogProduct(Guid.NewGuid(), "Шоколад молочний Світоч 90г");
        private readonly CatalogProduct _darkChocolate = new CatalogProduct(Guid.NewGuid(), "Шоколад чорний Світоч 90г");
        private readonly CatalogProduct _otherChocolate = new CatalogProduct(Guid.NewGuid(), "Шоколад молочний Корона 90г");
        private readonly NomenclatureMatcher _catalog = new NomenclatureMatcher();
        private DateTime _now = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly InvoiceLearningStore _store;
        private readonly ILineMatcher _lines;

        public MatchingTests()
        {
            _catalog.LoadProducts(new[] { _milk, _milkLight, _chocolate, _darkChocolate, _otherChocolate });
            _store = OpenStore();
            // The alias dictionary file is kept under the same root, and the supplier name is
            // supplied by a delegate.
            _lines = new AliasAssistedMatcher(new InvoiceLineMatcher(_catalog, _store), _catalog,
                new AliasDictionaryHub(Path.Combine(_root, "alias-dictionary.dat")), () => "ТОВ Ферма");
        }

        public void Dispose()
        {
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        private InvoiceLearningStore OpenStore()
        {
            // The root override applies only while ResolvePath runs, which places company-1's
            // store file under _root.
            using (PluginStoragePath.UseRootForCurrentContext(_root))
                return new InvoiceLearningStore(InvoiceLearningStore.ResolvePath("company-1", null), () => _now);
        }

        /// <summary>What a save does: the operator's confirmed lines are learned.</summary>
        private void Save(InvoiceLearningStore store, string name, CatalogProduct product, string code = null)
        {
            // The line is learned with ManuallySelected set, the same as an operator's confirmed
            // choice.
            store.Remember(Supplier, "ТОВ Ферма", null, new[]
            {
                new ParsedLine { Name = name, SupplierCode = code, MatchedProductId = product.Id, ManuallySelected = true }
            });
        }

        private static HistoricalInvoice History(string name, CatalogProduct product)
        {
            return new HistoricalInvoice(Supplier, "ТОВ Ферма", DateTime.UtcNow, null,
                new[] { new HistoricalLine(product.Id, name, null, null, null) });
        }

        [Fact]
        public void RememberedNameIsFoundAgainInTheReopenedStore()
        {
            // The name is saved with doubled spaces and an upper-case "Л", then looked up from a
            // newly opened store with "2.5" instead of "2,5".
            Save(_store, "Молоко  ферма 2,5%  1Л", _milkLight);

            Assert.Equal(_milkLight.Id, OpenStore().FindProductByName(Supplier, "молоко Ферма 2.5% 1л"));
        }

        [Fact]
        public void SimilarNameRecallsTheProductAndAnUnlikeOneDoesNot()
        {
            Save(_store, "Молоко Ферма пастеризоване 2,5% 1л", _milk);

            var recalled = _store.FindProductBySimilarName(Supplier, "Молоко Ферма пастеризованое 2,5% 1л");

            Assert.Equal(_milk.Id, recalled.ProductId);
            // A near-identical name is recalled with a score below 100 but at least 85.
            Assert.InRange(recalled.Score, 85, 99);
            Assert.Null(_store.FindProductBySimilarName(Supplier, "Шоколад чорний"));
        }

        [Fact]
        public void PulledPairDoesNotReplaceAPairLearnedHere()
        {
            Save(_store, "Молоко 2,5", _milk);
            // The locally learned entry is marked as pushed before a pulled entry arrives.
            _store.MarkPushed(_store.PendingEntries(100));

            // The pulled key is the supplier id in "N" form, a colon and the normalised name; the
            // value is a product id in "D" form.
            _store.Apply(new[] { new MemoryEntry("name", Supplier.ToString("N") + ":молоко 2.5", _milkLight.Id.ToString("D")) }, 1);

            Assert.Equal(_milk.Id, _store.FindProductByName(Supplier, "Молоко 2,5"));
        }

        [Fact]
        public void HistoryPairExpiresUnconfirmedWhileALearnedPairStays()
        {
            Save(_store, "Молоко домашнє", _milk);
            // History from the last six months is adopted, and it maps another name to the lighter
            // milk.
            _store.AdoptHistory(new[] { History("Молоко з ферми", _milkLight) }, _now.AddMonths(-6), _now);

            // After 200 days, an Apply with no entries is enough to expire the adopted pair that
            // was never confirmed.
            _now = _now.AddDays(200);
            _store.Apply(new MemoryEntry[0], 0);

            Assert.Null(_store.FindProductByName(Supplier, "Молоко з ферми"));
            Assert.Equal(_milk.Id, _store.FindProductByName(Supplier, "Молоко домашнє"));
        }

        [Fact]
        public void RememberedCodeWinsOverTheRememberedNameAndTheCatalog()
        {
            Save(_store, "Молоко Ферма 2,5% 1л", _milk);
            Save(_store, "щось інше", _milkLight, code: "A-17");
            // The learned code is stored as "A-17" and looked up as "a-17", so the code match
            // ignores case.
            var line = new ParsedLine { Name = "Молоко Ферма 2,5% 1л", SupplierCode = "a-17" };

            _lines.Match(line, Supplier);

            Assert.Equal(_milkLight.Id, line.MatchedProductId);
            Assert.Equal(MatchKind.Exact, line.Kind);
            // A code match is Exact at 100 and offers a single suggestion, taken from memory.
            Assert.Equal(100, line.MatchScore);
            Assert.True(line.LearnedMatch);
            Assert.Equal(SuggestionSource.Memory, line.Suggestions.Single().Source);
        }

        [Fact]
        public void RememberedNameTakesTheLineOverTheCatalogRanking()
        {
            // The remembered product is not even a chocolate, so the match can come only from
            // memory.
            Save(_store, "Шоколад молочний Світоч 90г", _milkLight);
            var line = new ParsedLine { Name = "Шоколад молочний Світоч 90г" };

            _lines.Match(line, Supplier);

            Assert.Equal(_milkLight.Id, line.MatchedProductId);
            Assert.True(line.LearnedMatch);
        }

        [Fact]
        public void RememberedProductGoneFromTheCatalogLeavesTheCatalogRanking()
        {
            // The remembered product is not in the loaded catalogue.
            Save(_store, "Шоколад молочний Світоч 90г", new CatalogProduct(Guid.NewGuid(), "Знятий з продажу"));
            var line = new ParsedLine { Name = "Шоколад молочний Світоч 90г", LearnedMatch = true };

            _lines.Match(line, Supplier);

            Assert.Equal(_chocolate.Id, line.MatchedProductId);
            // LearnedMatch starts true and is cleared, and the text ranking picks the product
            // again.
            Assert.False(line.LearnedMatch);
            Assert.Equal(SuggestionSource.Text, line.Suggestions[0].Source);
        }

        [Fact]
        public void SupplierProductsLeadTheCatalogRanking()
        {
            // The milk is learned for this supplier under an unrelated name, which ties that
            // product to the supplier.
            Save(_store, "щось інше", _milk);
            var line = new ParsedLine { Name = "Молоко 1л" };

            _lines.Match(line, Supplier);
            var withSupplier = line.MatchedProductId;
            // The same line object is matched again without a supplier, and this time the lighter
            // milk leads.
            _lines.Match(line, null);

            Assert.Equal(_milk.Id, withSupplier);
            Assert.Equal(_milkLight.Id, line.MatchedProductId);
        }

        [Fact]
        public void WithoutASupplierMemoryIsNotAsked()
        {
            Save(_store, "Шоколад молочний Світоч 90г", _milkLight);
            var line = new ParsedLine { Name = "Шоколад молочний Світоч 90г" };

            _lines.Match(line, null);

            Assert.Equal(_chocolate.Id, line.MatchedProductId);
            Assert.False(line.LearnedMatch);
        }

        [Fact]
        public void SimilarRememberedNameIsOfferedUnderTheLeader()
        {
            // The remembered name differs from the line by "90" versus "85", so it is similar but
            // not equal.
            Save(_store, "Шоколад молочний Світоч 90 г", _milkLight);
            var line = new ParsedLine { Name = "Шоколад молочний Світоч 85 г" };

            _lines.Match(line, Supplier);

            Assert.Equal(_chocolate.Id, line.MatchedProductId);
            // The catalogue leader keeps the line, and the remembered product comes second as a
            // memory suggestion.
            Assert.Equal(_milkLight.Id, line.Suggestions[1].ProductId);
            Assert.Equal(SuggestionSource.Memory, line.Suggestions[1].Source);
            Assert.False(line.LearnedMatch);
        }

        [Fact]
        public void ManualLineIsLeftAsTheOperatorSetIt()
        {
            Save(_store, "Молоко Ферма 2,5% 1л", _milk);
            // A manual line keeps its product even though memory holds another one for the same
            // name.
            var line = new ParsedLine
            {
                Name = "Молоко Ферма 2,5% 1л", ManuallySelected = true,
                MatchedProductId = _chocolate.Id, Kind = MatchKind.Exact, MatchScore = 100
            };

            _lines.Match(line, Supplier);

            Assert.Equal(_chocolate.Id, line.MatchedProductId);
            Assert.False(line.LearnedMatch);
        }

        [Fact]
        public void NameKeyLowercasesAndKeepsWordsNumbersAndApostrophes()
        {
            // Dots and "%" are dropped, the hyphen becomes a space, "2,5" becomes "2.5", and the
            // apostrophe is removed, which joins "м'ясо" into "мясо".
            Assert.Equal("шок молочний coca cola 2.5 0.5л мясо", NameKey.Of("  Шок. МОЛОЧНИЙ Coca-Cola 2,5% 0.5Л м'ясо "));
            Assert.Equal("", NameKey.Of(null));
        }

        [Fact]
        public void AbbreviationWithAPointScoresAsTheWordItShortens()
        {
            // "Шок." with its point ranks the milk chocolate higher than the bare "Шок".
            var abbreviated = _catalog.RankCandidates("Шок. молоч. Світоч", 1)[0];
            var bare = _catalog.RankCandidates("Шок молоч Світоч", 1)[0];

            Assert.Equal(_chocolate.Id, abbreviated.Key.Id);
            Assert.True(abbreviated.Value > bare.Value);
        }

        [Fact]
        public void WordInAnotherScriptDoesNotCountAgainstTheName()
        {
            var catalog = new NomenclatureMatcher();
            catalog.LoadProducts(new[]
            {
                new CatalogProduct(Guid.NewGuid(), "Кока-Кола Zero"),
                new CatalogProduct(Guid.NewGuid(), "Кока-Кола Лайт")
            });

            // The Latin "Zero" keeps a score of 100, while the Cyrillic "Лайт" lowers the second
            // product's score.
            var ranked = catalog.RankCandidates("Кока-Кола");

            Assert.Equal("Кока-Кола Zero", ranked[0].Key.Name);
            Assert.Equal(100, ranked[0].Value);
            Assert.True(ranked[1].Value < 100);
        }
    }
}
