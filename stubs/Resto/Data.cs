// Stand-in for the host SDK's Resto.Data entities: users, stores, products, units, groups, incoming invoices and value types.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Framework.Data;

namespace Resto.Data
{
    public enum DocumentType
    {
        INCOMING_INVOICE
    }

    public enum DocumentStatus
    {
        NEW,
        PROCESSED,
        DELETED
    }

    public enum EdiSystem
    {
        EdiSystemUnspecified
    }

    public enum SupplierType
    {
        SUPPLIER
    }

    public enum UserValidationType
    {
        OK = 0,
        Valid = OK,
        NameIsEmpty,
        NameNotUnique
    }

    /// <summary>A reference type with one shared instance per value.</summary>
    public sealed class ProductType
    {
        public static readonly ProductType GOODS = new ProductType("GOODS", "Goods");
        public static readonly ProductType PREPARED = new ProductType("PREPARED", "Prepared");
        public static readonly ProductType DISH = new ProductType("DISH", "Dish");

        private readonly string _caption;

        private ProductType(string value, string caption)
        {
            _Value = value;
            _caption = caption;
        }

        public string _Value { get; }

        internal static ProductType Parse(string value) =>
            new[] { GOODS, PREPARED, DISH }.FirstOrDefault(type =>
                string.Equals(type._Value, value, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Unknown product type: " + value);

        public override string ToString() => _caption;
    }

    public class LocalizableValue
    {
        public LocalizableValue(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString() => Value;
    }

    public class Role
    {
    }

    public class Card
    {
    }

    public class User : PersistedEntity
    {
        public User(Guid id, LocalizableValue name, Role role, string text, Card card, EdiSystem ediSystem) : base(id)
        {
            NameLocal = name?.Value;
        }

        public string NameLocal { get; internal set; }

        /// <summary>The supplier's display name: its name, as the stand-in keeps no separate company name.</summary>
        public string CompanyOrName => NameLocal;

        public bool Supplier { get; set; }
        public bool Employee { get; set; }
        public bool Client { get; set; }
        public SupplierType SupplierType { get; set; }
        public string Code { get; set; }
        public string TaxpayerIdNumber { get; set; }

        /// <summary>Host-side: the login of an employee, for the back-office REST API's auth check.</summary>
        public string Login { get; internal set; }

        /// <summary>Host-side: lower-case hex SHA-1 of the employee's password.</summary>
        public string PasswordSha1Hash { get; internal set; }

        public override string ToString() => NameLocal;
    }

    public class DepartmentEntity : PersistedEntity
    {
        internal DepartmentEntity(Guid id, string name, string crmId) : base(id)
        {
            NameLocal = name;
            CrmId = crmId;
        }

        public string NameLocal { get; }
        public string CrmId { get; }

        public override string ToString() => NameLocal;
    }

    public class Store : PersistedEntity
    {
        internal Store(Guid id, string name, DepartmentEntity department) : base(id)
        {
            NameLocal = name;
            DepartmentEntity = department;
        }

        public string NameLocal { get; }
        public DepartmentEntity DepartmentEntity { get; }

        public override string ToString() => NameLocal;
    }

    public class Conception : PersistedEntity
    {
        internal Conception(Guid id, string name) : base(id)
        {
            NameLocal = name;
        }

        public string NameLocal { get; }

        public override string ToString() => NameLocal;
    }

    public class ProductGroup : PersistedEntity
    {
        internal ProductGroup(Guid id, string name) : base(id)
        {
            NameLocal = name;
        }

        public string NameLocal { get; }

        public override string ToString() => NameLocal;
    }

    public class MeasureUnit : PersistedEntity
    {
        internal MeasureUnit(Guid id, string name) : base(id)
        {
            NameLocal = name;
        }

        public string NameLocal { get; }

        public override string ToString() => NameLocal;
    }

    /// <summary>A packaging of a product, e.g. "box 12 pcs" holding 12 main units.</summary>
    public class Container
    {
        internal Container(Guid id, string name, decimal count)
        {
            Id = id;
            Name = name;
            Count = count;
        }

        public Guid Id { get; }
        public string Name { get; }
        public decimal Count { get; }
    }

    public class Product : PersistedEntity
    {
        public Product() : base(Guid.Empty)
        {
        }

        public string NameLocal { get; set; }
        public ProductGroup Parent { get; set; }
        public MeasureUnit MainUnit { get; set; }
        public ProductType Type { get; set; }
        public string Num { get; set; }
        public Guid? DefaultContainerId { get; internal set; }
        public List<Container> NonDeletedContainers { get; internal set; } = new List<Container>();

        internal override PersistedEntity CloneEntity()
        {
            var copy = (Product)base.CloneEntity();
            copy.NonDeletedContainers = NonDeletedContainers?.ToList();
            return copy;
        }

        public override string ToString() => NameLocal;
    }

    public class EntitiesUpdate
    {
        internal EntitiesUpdate(List<EntitiesUpdateItem> items)
        {
            Items = items;
        }

        public List<EntitiesUpdateItem> Items { get; }
    }

    public class EntitiesUpdateItem
    {
        internal EntitiesUpdateItem(string type, PersistedEntity entity, bool deleted)
        {
            Type = type;
            Entity = entity;
            Deleted = deleted;
        }

        public string Type { get; }
        public bool Deleted { get; }
        public PersistedEntity Entity { get; }
    }

    public class UserValidationInfo
    {
        internal UserValidationInfo(UserValidationType type, string message)
        {
            Type = type;
            Message = message;
        }

        public UserValidationType Type { get; }
        public string Message { get; }
    }

    public class UserWithValidationInfo
    {
        internal UserWithValidationInfo(UserValidationInfo validationInfo, User user)
        {
            ValidationInfo = validationInfo;
            User = user;
        }

        public UserValidationInfo ValidationInfo { get; }
        public User User { get; }
    }

    public abstract class AbstractDocument : PersistedEntity
    {
        protected AbstractDocument(Guid id, DateTime date, DocumentStatus status, string number) : base(id)
        {
            Date = date;
            Status = status;
            DocumentNumber = number;
        }

        public DateTime Date { get; }
        public DocumentStatus Status { get; internal set; }
        public string DocumentNumber { get; internal set; }
    }

    public abstract class AbstractInvoiceItem : PersistedEntity
    {
        protected AbstractInvoiceItem(Guid id) : base(id)
        {
        }
    }

    public class IncomingInvoice : AbstractDocument
    {
        public IncomingInvoice(Guid id, DateTime date, DocumentStatus status, string number, User supplier, Store store)
            : base(id, date, status, number)
        {
            Supplier = supplier;
            DocStore = store;
            DefaultStore = store;
        }

        public List<AbstractInvoiceItem> Items { get; private set; } = new List<AbstractInvoiceItem>();
        public User Supplier { get; internal set; }
        public string IncomingDocumentNumber { get; set; }
        public string Invoice { get; set; }
        public DateTime? DueDate { get; set; }
        public Conception Conception { get; set; }
        public DateTime DateIncoming { get; set; }
        public DateTime IncomingDate { get; set; }
        public Store DocStore { get; set; }
        public Store DefaultStore { get; set; }

        /// <summary>A copy that shares nothing mutable with this document: items and referenced entities are copied too.</summary>
        internal override PersistedEntity CloneEntity()
        {
            var copy = (IncomingInvoice)base.CloneEntity();
            copy.Supplier = Copy(Supplier);
            copy.Conception = Copy(Conception);
            copy.DocStore = Copy(DocStore);
            copy.DefaultStore = Copy(DefaultStore);
            copy.Items = (Items ?? new List<AbstractInvoiceItem>()).Select(item =>
            {
                var itemCopy = Copy(item);
                if (itemCopy is IncomingInvoiceItem line)
                {
                    line.Invoice = copy;
                    line.Product = Copy(line.Product);
                    line.Store = Copy(line.Store);
                }
                return itemCopy;
            }).ToList();
            return copy;
        }

        private static T Copy<T>(T entity) where T : PersistedEntity => (T)entity?.CloneEntity();
    }

    public class IncomingInvoiceItem : AbstractInvoiceItem
    {
        public IncomingInvoiceItem(Guid id, Product product, decimal amount, IncomingInvoice invoice, decimal priceWithoutNds)
            : base(id)
        {
            Product = product;
            Amount = amount;
            Invoice = invoice;
            PriceWithoutNds = priceWithoutNds;
        }

        public Product Product { get; internal set; }
        public decimal Amount { get; }
        public IncomingInvoice Invoice { get; internal set; }
        public decimal PriceWithoutNds { get; }
        public bool IsAdditionalExpense { get; internal set; }
        public int Num { get; set; }
        public decimal ActualAmount { get; set; }
        public decimal Price { get; set; }
        public decimal Sum { get; set; }
        public decimal NdsPercent { get; set; }
        public Store Store { get; set; }
        public Guid? ContainerId { get; set; }
        public string SupCode { get; set; }
        public string SupProductName { get; set; }
    }

    public class ValidationWarning
    {
    }

    public class DocumentValidationResult
    {
        internal DocumentValidationResult(bool valid, string errorMessage, string documentNumber)
        {
            Valid = valid;
            ErrorMessage = errorMessage;
            DocumentNumber = documentNumber;
        }

        public bool Valid { get; }
        public bool Warning { get; }
        public string ErrorMessage { get; }
        public string AdditionalInfo { get; }
        public string StatusText { get; }
        public string DocumentNumber { get; }
    }

    public class InvoiceDocumentSimpleListRecord
    {
        internal InvoiceDocumentSimpleListRecord(Guid documentId, DateTime date)
        {
            DocumentId = documentId;
            Date = date;
        }

        public Guid? DocumentId { get; }
        public DateTime? Date { get; }
    }
}
