// Stand-in for the back office's own data store: the in-memory state behind the SDK stand-in, seeded from seed.json, plus the host-side API.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Resto.Common;
using Resto.Common.Licensing;
using Resto.Data;
using Resto.Framework.Data;

namespace Resto.Stubs
{
    /// <summary>
    /// Host-side API over the back-office data (for the stand-in host window, its REST API and tests).
    /// Every read and change runs under one lock; the default seed is loaded on first use.
    /// </summary>
    public static class BackOfficeData
    {
        private static readonly object Sync = new object();
        private static BackOfficeState _state;

        /// <summary>seed.json beside this assembly (or beside the original of a shadow copy, or in the app base).</summary>
        public static string DefaultSeedPath
        {
            get
            {
                var assembly = typeof(BackOfficeData).Assembly;
                var folders = new[]
                {
                    Path.GetDirectoryName(assembly.Location),
                    Path.GetDirectoryName(new Uri(assembly.CodeBase).LocalPath),
                    AppDomain.CurrentDomain.BaseDirectory
                };
                return folders.Select(folder => Path.Combine(folder ?? "", "seed.json")).FirstOrDefault(File.Exists)
                    ?? Path.Combine(folders[0] ?? "", "seed.json");
            }
        }

        /// <summary>Replaces all data with the seed at <paramref name="seedPath"/> (null: the default seed).</summary>
        public static void Load(string seedPath)
        {
            var state = SeedLoader.Load(seedPath ?? DefaultSeedPath);
            lock (Sync)
            {
                _state = state;
            }
        }

        /// <summary>Back to the default seed: everything created, saved or opened since is dropped.</summary>
        public static void Reset() => Load(null);

        /// <summary>A copy of the non-deleted user with that login (case-insensitive), or null.</summary>
        public static User FindUserByLogin(string login) => Locked(state => (User)state.Users
            .FirstOrDefault(user => !user.Deleted && !string.IsNullOrEmpty(user.Login)
                && string.Equals(user.Login, login, StringComparison.OrdinalIgnoreCase))
            ?.CloneEntity());

        /// <summary>
        /// Creates a supplier as the back-office REST API does, by the same rules as UsersService.CreateUser:
        /// ValidationInfo.Type is OK when created, otherwise it says why not (blank or taken name).
        /// </summary>
        public static UserWithValidationInfo CreateSupplier(Guid id, string name, string code, string taxpayerIdNumber)
        {
            var user = new User(id, new LocalizableValue(name), null, string.Empty, null, EdiSystem.EdiSystemUnspecified)
            {
                Supplier = true,
                SupplierType = SupplierType.SUPPLIER,
                Code = code,
                TaxpayerIdNumber = taxpayerIdNumber
            };
            return Locked(state => state.AddUser(user));
        }

        /// <summary>The companies of the seed; the first is open after loading.</summary>
        public static IReadOnlyList<CorporationEntity> Companies => Locked(state => state.Companies.ToList());

        /// <summary>Opens another company of the seed, or none with null.</summary>
        public static void SwitchCompany(Guid? corporationId) => Locked(state =>
            state.Company = corporationId == null
                ? null
                : state.Companies.FirstOrDefault(company => company.Id == corporationId)
                    ?? throw new ArgumentException("No company " + corporationId + " in the seed."));

        /// <summary>Deletes a stored document as a back-office user would: it stays readable with Status DELETED.</summary>
        public static void MarkDocumentDeleted(Guid documentId) => Locked(state =>
        {
            var document = state.RequireDocument(documentId);
            document.Deleted = true;
            document.Status = DocumentStatus.DELETED;
            return document;
        });

        /// <summary>Points one line of a stored invoice at another stored product.</summary>
        public static void ChangeLineProduct(Guid documentId, Guid itemId, Guid productId) => Locked(state =>
        {
            var line = state.RequireDocument(documentId).Items.OfType<IncomingInvoiceItem>()
                .FirstOrDefault(item => item.Id == itemId)
                ?? throw new ArgumentException("No line " + itemId + " in document " + documentId + ".");
            line.Product = state.FindEntity<Product>(productId)
                ?? throw new ArgumentException("No product " + productId + ".");
            return line;
        });

        /// <summary>The ids passed to StoreCommonInstance.OpenIncomingInvoice, oldest first.</summary>
        public static IReadOnlyList<Guid> OpenedInvoiceIds => Locked(state => state.OpenedInvoiceIds.ToList());

        internal static T Locked<T>(Func<BackOfficeState, T> work)
        {
            lock (Sync)
            {
                if (_state == null)
                    _state = SeedLoader.Load(DefaultSeedPath);
                return work(_state);
            }
        }

        internal static string Sha1Hex(string text)
        {
            using (var sha1 = SHA1.Create())
                return string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")).Select(b => b.ToString("x2")));
        }
    }

    /// <summary>The back office's data; only touched under the lock of <see cref="BackOfficeData"/>.</summary>
    internal sealed class BackOfficeState
    {
        public List<CorporationEntity> Companies { get; } = new List<CorporationEntity>();
        public CorporationEntity Company { get; set; }
        public LicenseInfo License { get; set; }
        public string ServerCrmId { get; set; }
        public int NextDocumentNumber { get; set; } = 1;
        public List<DepartmentEntity> Departments { get; } = new List<DepartmentEntity>();
        public List<Store> Stores { get; } = new List<Store>();
        public List<Conception> Conceptions { get; } = new List<Conception>();
        public List<ProductGroup> ProductGroups { get; } = new List<ProductGroup>();
        public List<MeasureUnit> MeasureUnits { get; } = new List<MeasureUnit>();
        public List<Product> Products { get; } = new List<Product>();
        public List<User> Users { get; } = new List<User>();
        public Dictionary<Guid, IncomingInvoice> Documents { get; } = new Dictionary<Guid, IncomingInvoice>();
        public List<Guid> OpenedInvoiceIds { get; } = new List<Guid>();

        public IEnumerable<PersistedEntity> AllEntities() =>
            Departments.Concat<PersistedEntity>(Stores).Concat(Conceptions).Concat(ProductGroups)
                .Concat(MeasureUnits).Concat(Products).Concat(Users).Concat(Documents.Values);

        public T FindEntity<T>(Guid id) where T : PersistedEntity =>
            AllEntities().OfType<T>().FirstOrDefault(entity => entity.Id == id);

        public IEnumerable<PersistedEntity> EntitiesOfType(string type)
        {
            switch (type)
            {
                case "Product": return Products;
                case "User": return Users;
                case "Store": return Stores;
                case "Conception": return Conceptions;
                case "ProductGroup": return ProductGroups;
                case "MeasureUnit": return MeasureUnits;
                case "DepartmentEntity": return Departments;
                default: throw new RestoServiceException("Unknown entity type '" + type + "'.");
            }
        }

        public IncomingInvoice RequireDocument(Guid id) =>
            Documents.TryGetValue(id, out var document)
                ? document
                : throw new ArgumentException("No document " + id + ".");

        /// <summary>Stores a new product under a new id; a blank or taken name in the group, or a taken article, is refused.</summary>
        public Product AddProduct(Product product)
        {
            if (product == null)
                throw new RestoServiceException("No product given.");
            var name = (product.NameLocal ?? "").Trim();
            if (name.Length == 0)
                throw new RestoServiceException("The product name is empty.");
            var group = product.Parent == null ? null
                : FindEntity<ProductGroup>(product.Parent.Id) ?? throw new RestoServiceException("The product group does not exist.");
            var unit = product.MainUnit == null ? null
                : FindEntity<MeasureUnit>(product.MainUnit.Id) ?? throw new RestoServiceException("The measure unit does not exist.");
            if (Products.Any(other => !other.Deleted && other.Parent?.Id == group?.Id
                    && string.Equals(other.NameLocal, name, StringComparison.OrdinalIgnoreCase)))
                throw new RestoServiceException("A product named '" + name + "' already exists in this group.");
            if (!string.IsNullOrWhiteSpace(product.Num) && Products.Any(other => other.Num == product.Num))
                throw new RestoServiceException("The article '" + product.Num + "' is already used.");

            var stored = (Product)product.CloneEntity();
            stored.Id = Guid.NewGuid();
            stored.Deleted = false;
            stored.NameLocal = name;
            stored.Parent = group;
            stored.MainUnit = unit;
            stored.NonDeletedContainers = new List<Container>();
            stored.DefaultContainerId = null;
            Products.Add(stored);
            return stored;
        }

        /// <summary>Stores a user; a blank name, or a supplier name already taken (case-insensitive), is answered with a refusal.</summary>
        public UserWithValidationInfo AddUser(User user)
        {
            if (user == null)
                throw new RestoServiceException("No user given.");
            var name = (user.NameLocal ?? "").Trim();
            if (name.Length == 0)
                return Refusal(UserValidationType.NameIsEmpty, "The name is empty.");
            if (user.Supplier && Users.Any(other => !other.Deleted && other.Supplier
                    && string.Equals(other.CompanyOrName, name, StringComparison.OrdinalIgnoreCase)))
                return Refusal(UserValidationType.NameNotUnique, "A supplier named '" + name + "' already exists.");
            if (user.Id != Guid.Empty && Users.Any(other => other.Id == user.Id))
                throw new RestoServiceException("A user with id " + user.Id + " already exists.");

            var stored = (User)user.CloneEntity();
            stored.Id = user.Id == Guid.Empty ? Guid.NewGuid() : user.Id;
            stored.Deleted = false;
            stored.NameLocal = name;
            Users.Add(stored);
            return new UserWithValidationInfo(
                new UserValidationInfo(UserValidationType.OK, null), (User)stored.CloneEntity());
        }

        private static UserWithValidationInfo Refusal(UserValidationType type, string message) =>
            new UserWithValidationInfo(new UserValidationInfo(type, message), null);

        public string TakeDocumentNumber() => (NextDocumentNumber++).ToString("D4");

        /// <summary>Inserts or updates an incoming invoice by id, keeping a copy; refuses one without a known supplier or items.</summary>
        public DocumentValidationResult SaveDocument(AbstractDocument document)
        {
            if (!(document is IncomingInvoice invoice))
                return Refused("Only incoming invoices can be saved.");
            if (Documents.TryGetValue(invoice.Id, out var existing) && (existing.Deleted || existing.Status == DocumentStatus.DELETED))
                return Refused("The document has been deleted.");
            if (invoice.Supplier == null)
                return Refused("The supplier is not set.");
            var supplier = Users.FirstOrDefault(user => user.Id == invoice.Supplier.Id && user.Supplier && !user.Deleted);
            if (supplier == null)
                return Refused("The supplier does not exist.");
            if (invoice.Items == null || invoice.Items.Count == 0)
                return Refused("The document has no items.");

            var stored = (IncomingInvoice)invoice.CloneEntity();
            stored.Supplier = (User)supplier.CloneEntity();
            if (string.IsNullOrWhiteSpace(stored.DocumentNumber))
                stored.DocumentNumber = TakeDocumentNumber();
            Documents[stored.Id] = stored;
            return new DocumentValidationResult(true, null, stored.DocumentNumber);
        }

        private static DocumentValidationResult Refused(string message) => new DocumentValidationResult(false, message, null);
    }

    /// <summary>Reads seed.json. Entities are referred to by name (products by article); ids not given are derived from the name.</summary>
    internal static class SeedLoader
    {
        public static BackOfficeState Load(string path)
        {
            var seed = JsonConvert.DeserializeObject<Seed>(File.ReadAllText(path));
            var state = new BackOfficeState
            {
                License = seed.License == null ? null : new LicenseInfo(seed.License.CrmOrganizationId, seed.License.CompanyName),
                ServerCrmId = seed.ServerCrmId,
                NextDocumentNumber = seed.NextDocumentNumber
            };
            state.Departments.AddRange(seed.Departments.Select(d =>
                Mark(new DepartmentEntity(IdOf("Department", d), d.Name, d.CrmId), d)));
            state.Companies.AddRange(seed.Companies.Select(c => new CorporationEntity(
                IdOf("Company", c), c.Name, c.CrmId, c.IsChain, Named(state.Departments, c.Department, d => d.NameLocal).Id)));
            state.Company = state.Companies.FirstOrDefault();
            state.Stores.AddRange(seed.Stores.Select(s => Mark(new Store(IdOf("Store", s),
                s.Name, s.Department == null ? null : Named(state.Departments, s.Department, d => d.NameLocal)), s)));
            state.Conceptions.AddRange(seed.Conceptions.Select(c => Mark(new Conception(IdOf("Conception", c), c.Name), c)));
            state.ProductGroups.AddRange(seed.ProductGroups.Select(g => Mark(new ProductGroup(IdOf("ProductGroup", g), g.Name), g)));
            state.MeasureUnits.AddRange(seed.Units.Select(u => Mark(new MeasureUnit(IdOf("MeasureUnit", u), u.Name), u)));
            foreach (var p in seed.Products)
            {
                var containers = (p.Containers ?? new List<SeedContainer>())
                    .Select(c => new Container(NameGuid("Container", p.Num + "/" + c.Name), c.Name, c.Count))
                    .ToList();
                state.Products.Add(Mark(new Product
                {
                    Id = IdOf("Product", p),
                    Num = p.Num,
                    NameLocal = p.Name,
                    Parent = Named(state.ProductGroups, p.Group, g => g.NameLocal),
                    MainUnit = Named(state.MeasureUnits, p.Unit, u => u.NameLocal),
                    Type = ProductType.Parse(p.Type ?? "GOODS"),
                    NonDeletedContainers = containers,
                    DefaultContainerId = p.DefaultContainer == null ? (Guid?)null
                        : Named(containers, p.DefaultContainer, c => c.Name).Id
                }, p));
            }
            state.Users.AddRange(seed.Users.Select(u => Mark(new User(IdOf("User", u), new LocalizableValue(u.Name),
                null, string.Empty, null, EdiSystem.EdiSystemUnspecified)
            {
                Supplier = u.Supplier,
                Employee = u.Employee,
                SupplierType = SupplierType.SUPPLIER,
                Code = u.Code,
                TaxpayerIdNumber = u.TaxpayerIdNumber,
                Login = u.Login,
                PasswordSha1Hash = u.Password == null ? null : BackOfficeData.Sha1Hex(u.Password)
            }, u)));
            foreach (var i in seed.Invoices)
                AddInvoice(state, i);
            return state;
        }

        private static void AddInvoice(BackOfficeState state, SeedInvoice seed)
        {
            var date = DateTime.Today.AddDays(-seed.DaysAgo);
            var store = seed.Store == null ? null : Named(state.Stores, seed.Store, s => s.NameLocal);
            var invoice = new IncomingInvoice(NameGuid("Invoice", seed.Number), date,
                (DocumentStatus)Enum.Parse(typeof(DocumentStatus), seed.Status ?? "NEW"), seed.Number,
                Named(state.Users.Where(u => u.Supplier), seed.Supplier, u => u.NameLocal), store)
            {
                IncomingDocumentNumber = seed.IncomingNumber,
                Invoice = seed.IncomingNumber,
                DateIncoming = date,
                IncomingDate = date,
                Deleted = seed.Status == "DELETED"
            };
            foreach (var line in seed.Items)
            {
                var price = Math.Round(line.Price * (1 + line.Vat / 100m), 2);
                invoice.Items.Add(new IncomingInvoiceItem(NameGuid("InvoiceItem", seed.Number + "/" + (invoice.Items.Count + 1)),
                    Named(state.Products, line.Product, p => p.Num), line.Amount, invoice, line.Price)
                {
                    Num = invoice.Items.Count + 1,
                    ActualAmount = line.Amount,
                    Price = price,
                    Sum = Math.Round(price * line.Amount, 2),
                    NdsPercent = line.Vat,
                    Store = store,
                    SupCode = line.SupCode,
                    SupProductName = line.SupName
                });
            }
            state.Documents.Add(invoice.Id, invoice);
        }

        private static T Mark<T>(T entity, SeedEntity seed) where T : PersistedEntity
        {
            entity.Deleted = seed.Deleted;
            return entity;
        }

        private static Guid IdOf(string kind, SeedEntity seed) => seed.Id ?? NameGuid(kind, seed.Name);

        /// <summary>A stable id from a name, so seeded entities keep their ids from run to run.</summary>
        private static Guid NameGuid(string kind, string name)
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(kind + ":" + name)));
        }

        private static T Named<T>(IEnumerable<T> items, string name, Func<T, string> nameOf) =>
            items.FirstOrDefault(item => string.Equals(nameOf(item), name, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("seed.json refers to an unknown " + typeof(T).Name + " '" + name + "'.");
    }

    internal class SeedEntity
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public bool Deleted { get; set; }
    }

    internal sealed class Seed
    {
        public List<SeedCompany> Companies { get; set; } = new List<SeedCompany>();
        public SeedLicense License { get; set; }
        public string ServerCrmId { get; set; }
        public int NextDocumentNumber { get; set; } = 1;
        public List<SeedDepartment> Departments { get; set; } = new List<SeedDepartment>();
        public List<SeedStore> Stores { get; set; } = new List<SeedStore>();
        public List<SeedEntity> Conceptions { get; set; } = new List<SeedEntity>();
        public List<SeedEntity> ProductGroups { get; set; } = new List<SeedEntity>();
        public List<SeedEntity> Units { get; set; } = new List<SeedEntity>();
        public List<SeedProduct> Products { get; set; } = new List<SeedProduct>();
        public List<SeedUser> Users { get; set; } = new List<SeedUser>();
        public List<SeedInvoice> Invoices { get; set; } = new List<SeedInvoice>();
    }

    internal sealed class SeedCompany : SeedEntity
    {
        public string CrmId { get; set; }
        public bool IsChain { get; set; }
        public string Department { get; set; }
    }

    internal sealed class SeedLicense
    {
        public long? CrmOrganizationId { get; set; }
        public string CompanyName { get; set; }
    }

    internal sealed class SeedDepartment : SeedEntity
    {
        public string CrmId { get; set; }
    }

    internal sealed class SeedStore : SeedEntity
    {
        public string Department { get; set; }
    }

    internal sealed class SeedProduct : SeedEntity
    {
        public string Num { get; set; }
        public string Group { get; set; }
        public string Unit { get; set; }
        public string Type { get; set; }
        public List<SeedContainer> Containers { get; set; }
        public string DefaultContainer { get; set; }
    }

    internal sealed class SeedContainer
    {
        public string Name { get; set; }
        public decimal Count { get; set; }
    }

    internal sealed class SeedUser : SeedEntity
    {
        public bool Supplier { get; set; }
        public bool Employee { get; set; }
        public string Code { get; set; }
        public string TaxpayerIdNumber { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
    }

    internal sealed class SeedInvoice
    {
        public string Number { get; set; }
        public string IncomingNumber { get; set; }
        public int DaysAgo { get; set; }
        public string Status { get; set; }
        public string Supplier { get; set; }
        public string Store { get; set; }
        public List<SeedInvoiceLine> Items { get; set; } = new List<SeedInvoiceLine>();
    }

    internal sealed class SeedInvoiceLine
    {
        public string Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public decimal Vat { get; set; }
        public string SupCode { get; set; }
        public string SupName { get; set; }
    }
}
