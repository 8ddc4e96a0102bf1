/*
 * Runs the plug-in's back-office code against the seed data reached through ServiceClientFactory
 * and BackOfficeData. The areas covered are the product and reference catalogues, product
 * creation, saving and extending incoming invoices, invoice history and document snapshots, the
 * cached catalogue snapshot, and the identity reported to the backend. Helpers read entities and
 * documents straight from the services, so each test can check what the code under test wrote.
 * BackOfficeData keeps one company open for every test, so AtPierKiosk switches to the second
 * seeded company and always returns to the first in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Application.Importing;
using InvoiceAI.Application.Reconciliation;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Localization;
using Resto.Data;
using Resto.Stubs;
using Xunit;

namespace InvoiceAI.Tests
{
    /// <summary>The plug-in's own back-office code (src/Infrastructure/Syrve) against the host SDK stand-in.</summary>
    public class SyrveTests
    {
        /// <summary>Reads with the other company of the seed open, then opens the first again.</summary>
        private static T AtPierKiosk<T>(Func<T> read)
        {
            // Picks the company by its local name. Single fails if the seed holds none or more
            // than one company with that name.
            BackOfficeData.SwitchCompany(BackOfficeData.Companies.Single(company => company.NameLocal == "Pier Kiosk Ltd").Id);
            // The finally restores Companies[0] even when read throws, as the assertions inside
            // Activate can.
            try { return read(); }
            finally { BackOfficeData.SwitchCompany(BackOfficeData.Companies[0].Id); }
        }

        private static Product Product(string name) => Entities<Product>("Product").Single(product => product.NameLocal == name);

        /// <summary>
        /// Asks for updates since 0 for one type name and keeps only the entities that are T.
        /// </summary>
        private static List<T> Entities<T>(string type) => ServiceClientFactory.EntitiesService
            .GetEntitiesUpdate(0, new List<string> { type }).CallSync().Items.Select(item => item.Entity).OfType<T>().ToList();

        /// <summary>
        /// Two service calls: first the simple records of new or processed incoming invoices from a
        /// year back to tomorrow, then the full documents for those ids. The one whose incoming
        /// number matches is chosen.
        /// </summary>
        private static Guid InvoiceId(string incomingNumber) => ServiceClientFactory.DocumentService
            .GetDocuments(DocumentType.INCOMING_INVOICE, ServiceClientFactory.DocumentService.GetInvoiceDocumentSimpleRecords(
                DateTime.Today.AddYears(-1), DateTime.Today.AddDays(1), DocumentType.INCOMING_INVOICE,
                new List<DocumentStatus> { DocumentStatus.NEW, DocumentStatus.PROCESSED }, null, true).CallSync()
                .Select(record => record.DocumentId.Value).ToList()).CallSync()
            .OfType<IncomingInvoice>().Single(invoice => invoice.IncomingDocumentNumber == incomingNumber).Id;

        /// <summary>
        /// The supplier code is "C-" plus the product name. The second price is price × 1.2, and
        /// the total is that times the quantity: price 2 and quantity 10 give 2.4 and 24.
        /// </summary>
        private static IncomingInvoiceDraftLine Line(string product, decimal quantity, decimal price) =>
            new IncomingInvoiceDraftLine(Product(product).Id, null, null, "C-" + product, product + " printed", quantity,
                price, price * 1.2m, price * 1.2m * quantity, 20m);

        [Fact]
        public void CatalogueOffersTheChosenProductTypesAndTheOwnDepartmentsStores()
        {
            using (new PluginSandbox())
            {
                // Goods alone is expected to give 17 products, without Pizza dough or Margarine.
                // Adding Prepared gives 20, with Pizza dough among them.
                var goods = new SyrveProductCatalog().Load(CatalogProductTypes.Goods);
                Assert.Equal(17, goods.Count);
                Assert.DoesNotContain(goods, product => product.Name == "Pizza dough" || product.Name == "Margarine");
                // Compares the names with a sorted copy of themselves, so the catalogue must come
                // back in name order.
                Assert.Equal(goods.Select(product => product.Name).OrderBy(name => name), goods.Select(product => product.Name));
                var eggs = goods.Single(product => product.Name == "Eggs");
                // Eggs keeps its two containers in their stored order, and the first one is its
                // default.
                Assert.Equal(new[] { 30m, 360m }, eggs.Containers.Select(container => container.Ratio));
                Assert.Equal(eggs.Containers[0].Id, eggs.DefaultContainerId);
                Assert.Equal(("pcs", "Dairy"), (eggs.MainUnitName, eggs.GroupName));
                var all = new SyrveProductCatalog().Load(CatalogProductTypes.Goods | CatalogProductTypes.Prepared);
                Assert.Equal(20, all.Count);
                Assert.Contains(all, product => product.Name == "Pizza dough");

                var references = new SyrveReferenceCatalog().Load();
                // Suppliers, stores and conceptions are each expected in name order.
                Assert.Equal(new[] { "City Wholesale Foods", "Dairy Valley Co", "Fresh Farm Produce", "Nordic Fish Trading" },
                    references.Suppliers.Select(supplier => supplier.Name));
                Assert.Equal(new[] { "Bar", "Main store" }, references.Stores.Select(store => store.Name));
                Assert.Equal(new[] { "Restaurant", "Takeaway" }, references.Conceptions.Select(conception => conception.Name));

                // Loaded with the other company open, so only that company's single store is
                // expected.
                Assert.Equal(new[] { "Kiosk store" }, AtPierKiosk(() => new SyrveReferenceCatalog().Load()).Stores.Select(store => store.Name));
            }
        }

        [Fact]
        public void ProductCreatorNumbersFromTheScanAndRefusesABlankName()
        {
            using (new PluginSandbox())
            {
                var creator = new SyrveProductCreator();
                var options = creator.LoadOptions(CatalogProductTypes.Goods);
                // Options for Goods offer only the GOODS type.
                Assert.Equal(new[] { ProductType.GOODS }, options.Types);
                var group = options.Groups.Single(item => item.NameLocal == "Vegetables");
                var unit = options.Units.Single(item => item.NameLocal == "kg");

                // The deleted product's 00021 still counts as used.
                var created = creator.Create("  Dragon fruit ", group, unit, ProductType.GOODS);
                Assert.Equal("Dragon fruit", created.Name);
                Assert.Equal("00022", Product("Dragon fruit").Num);
                creator.Create("Kohlrabi", group, unit, ProductType.GOODS);
                Assert.Equal("00023", Product("Kohlrabi").Num);

                var refused = Assert.Throws<ArgumentException>(() => creator.Create(" ", group, unit, ProductType.GOODS));
                // StartsWith is used because ArgumentException adds the parameter name to its
                // message when one is given.
                Assert.StartsWith(Strings.Get("Product_NameRequired"), refused.Message);
                // The refused blank name adds no product, so the count stays at the 23 reached
                // after the two creations.
                Assert.Equal(23, Entities<Product>("Product").Count);
            }
        }

        [Fact]
        public void GatewaySavesAnInvoiceAppendsToItAndPassesOnRefusals()
        {
            using (new PluginSandbox())
            {
                var gateway = new SyrveIncomingInvoiceGateway();
                var supplier = Entities<User>("User").Single(user => user.NameLocal == "Fresh Farm Produce");
                var store = Entities<Store>("Store").Single(item => item.NameLocal == "Main store");
                // Today at 15:00. The stored DateIncoming is compared with date.Date, so only the
                // day is expected to be kept.
                var date = DateTime.Today.AddHours(15);
                IncomingInvoiceDraft Draft(Guid supplierId, params IncomingInvoiceDraftLine[] lines) =>
                    new IncomingInvoiceDraft(date, null, "FF-3001", supplierId, store.Id, null, false, lines);

                // Two lines saved, then one appended to the same document: the item count goes
                // from 2 to 3, and the document number stays 0007.
                var saved = gateway.Save(Draft(supplier.Id, Line("Tomatoes", 10m, 2m), Line("Onions", 5m, 1m)));
                Assert.Equal((2, "0007", ""), (saved.ItemCount, saved.DocumentNumber, saved.ValidationSummary));
                var appended = gateway.AppendLines(saved.DocumentId, new[] { Line("Rice", 3m, 4m) });
                Assert.Equal((3, "0007"), (appended.ItemCount, appended.DocumentNumber));

                var stored = (IncomingInvoice)ServiceClientFactory.DocumentService.GetDocument(DocumentType.INCOMING_INVOICE, saved.DocumentId).CallSync();
                Assert.Equal(("FF-3001", DocumentStatus.NEW, date.Date, supplier.Id, store.Id),
                    (stored.IncomingDocumentNumber, stored.Status, stored.DateIncoming, stored.Supplier.Id, stored.DefaultStore.Id));
                Assert.Equal(new[] { "Tomatoes", "Onions", "Rice" }, stored.Items.Cast<IncomingInvoiceItem>().Select(item => item.Product.NameLocal));
                // The appended line continues the numbering, so the line numbers are 1, 2, 3 in
                // the order the lines were added.
                Assert.Equal(new[] { 1, 2, 3 }, stored.Items.Cast<IncomingInvoiceItem>().Select(item => item.Num));

                // A user who is not a supplier is refused before anything is sent.
                var employee = Entities<User>("User").Single(user => user.Login == "admin");
                // The admin user exists but is not a supplier, and the gateway throws with the
                // localised Syrve_SupplierNotFound message.
                var unknown = Assert.Throws<InvalidOperationException>(() => gateway.Save(Draft(employee.Id, Line("Tomatoes", 1m, 2m))));
                Assert.Equal(Strings.Get("Syrve_SupplierNotFound"), unknown.Message);
                // The back office's own refusal reaches the operator with its reason.
                BackOfficeData.MarkDocumentDeleted(saved.DocumentId);
                var refusal = Assert.Throws<InvalidOperationException>(() => gateway.AppendLines(saved.DocumentId, new[] { Line("Salt", 1m, 1m) }));
                Assert.Contains("The document has been deleted.", refusal.Message);
            }
        }

        [Fact]
        public void HistoryAndSnapshotReadTheBackOfficesInvoices()
        {
            using (new PluginSandbox())
            {
                // The six-month window leaves out the invoice of 240 days ago; newest first.
                var history = new SyrveInvoiceHistory().Load(DateTime.UtcNow.AddMonths(-6));
                Assert.Equal(new[] { "City Wholesale Foods", "Dairy Valley Co", "Fresh Farm Produce" }, history.Select(invoice => invoice.SupplierName));
                // Last is the oldest invoice inside the window, dated 45 days back.
                var fresh = history.Last();
                Assert.Equal(DateTime.Today.AddDays(-45), fresh.Date);
                // Lines keep their order in the invoice, and each one carries its supplier code,
                // its printed name, its price without VAT and the product it was matched to.
                Assert.Equal(new[] { "FF-TOM", "FF-POT25", "FF-ONI" }, fresh.Lines.Select(line => line.SupplierCode));
                Assert.Equal(("Tomato round loose", 2.40m, Product("Tomatoes").Id),
                    (fresh.Lines[0].PrintedName, fresh.Lines[0].PriceWithoutVat, fresh.Lines[0].ProductId));

                var source = new SyrveSnapshotSource();
                var dairy = InvoiceId("DV-118");
                var snapshot = source.Read(dairy);
                Assert.False(snapshot.IsDeleted);
                Assert.Equal(new[] { "DV-M32", "DV-B82", "DV-EGG" }, snapshot.Items.Select(item => item.SupplierCode));
                BackOfficeData.MarkDocumentDeleted(dairy);
                // A deleted document can still be read, flagged IsDeleted, but it drops out of the
                // history, so three invoices become two. An unknown id throws
                // SnapshotUnavailableException.
                Assert.True(source.Read(dairy).IsDeleted);
                Assert.Equal(2, new SyrveInvoiceHistory().Load(DateTime.UtcNow.AddMonths(-6)).Count);
                Assert.Throws<SnapshotUnavailableException>(() => source.Read(Guid.NewGuid()));
            }
        }

        [Fact]
        public void CatalogueSnapshotComesBackOnlyForTheProductTypesItWasSavedFor()
        {
            using (new PluginSandbox())
            {
                var store = new SyrveCatalogSnapshotStore(SyrveCatalogSnapshotStore.ResolvePath(CurrentCompany.Id, null));
                // Nothing has been saved yet, so Load returns null.
                Assert.Null(store.Load(CatalogProductTypes.Goods));
                var products = new SyrveProductCatalog().Load(CatalogProductTypes.Goods);
                var references = new SyrveReferenceCatalog().Load();
                // A fixed UTC value, so the saved time can be compared for exact equality after
                // the round trip.
                var savedAt = new DateTime(2025, 3, 1, 8, 30, 0, DateTimeKind.Utc);
                store.Save(products, references, savedAt, CatalogProductTypes.Goods);

                var loaded = store.Load(CatalogProductTypes.Goods);
                Assert.Equal(savedAt, loaded.SavedAtUtc);
                Assert.Equal(products.Select(product => (product.Id, product.Name, product.MainUnitName, product.GroupName, product.DefaultContainerId)),
                    loaded.Products.Select(product => (product.Id, product.Name, product.MainUnitName, product.GroupName, product.DefaultContainerId)));
                Assert.Equal(new[] { 30m, 360m }, loaded.Products.Single(product => product.Name == "Eggs").Containers.Select(container => container.Ratio));
                Assert.Equal(references.Stores.Select(item => item.Id), loaded.References.Stores.Select(item => item.Id));
                Assert.Equal(references.Suppliers.Select(item => item.Name), loaded.References.Suppliers.Select(item => item.Name));
                // The snapshot was saved for Goods only, so asking for Goods plus Prepared returns
                // null rather than a partial catalogue.
                Assert.Null(store.Load(CatalogProductTypes.Goods | CatalogProductTypes.Prepared));
            }
        }

        [Fact]
        public void BackendHearsTheBackOfficesIdentity()
        {
            // The activation code is tied in the seed to a CRM id that none of the seeded
            // companies reports, so every activation is refused.
            using (var sandbox = new PluginSandbox())
            using (var server = sandbox.StartBackend("{\"activationCodes\":[{\"code\":\"SOLD-ELSEWHERE\",\"crmIds\":[\"999\"]}]}"))
            {
                // The backend's refusal echoes the X-Syrve-* headers it was sent.
                ActivationRefusal Activate()
                {
                    // The identity is read from the SDK each time Activate runs, so calling
                    // Activate inside AtPierKiosk reports the other company.
                    var identity = new SdkPluginIdentityProvider(SdkSyrveIdentityReader.Create(), () => DateTime.UtcNow);
                    var client = new BackendClient(server.BaseUrl, null, null, identity);
                    // Wait wraps the failure in an AggregateException, and the refusal details
                    // come from its inner ActivationRefusedException.
                    var refused = Assert.Throws<AggregateException>(() => client.ActivatePluginAsync("SOLD-ELSEWHERE", "uid", "till").Wait());
                    return Assert.IsType<ActivationRefusedException>(refused.InnerException).Refusal;
                }

                var harbour = Activate();
                Assert.Equal(ActivationRefusalReason.CrmMismatch, harbour.Reason);
                Assert.Equal(new[] { "4051237", "4051990" }, harbour.ReportedCrmIds);
                Assert.Equal("Harbour Kitchen Ltd", harbour.ReportedCompany);

                Assert.Equal("Pier Kiosk Ltd", AtPierKiosk(Activate).ReportedCompany);
            }
        }
    }
}
