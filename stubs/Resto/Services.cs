// Stand-in for the host SDK's Resto.Data services (entities, products, users, documents) over the in-memory back-office data.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Framework.Data;
using Resto.Stubs;

namespace Resto.Data
{
    public static class ServiceClientFactory
    {
        public static IEntitiesService EntitiesService { get; } = new EntitiesService();
        public static IProductsService ProductsService { get; } = new ProductsService();
        public static IUsersService UsersService { get; } = new UsersService();
        public static IDocumentService DocumentService { get; } = new DocumentService();
    }

    public interface IEntitiesService
    {
        IServiceMethodCall<EntitiesUpdate> GetEntitiesUpdate(int revision, List<string> entityTypes);
    }

    public interface IProductsService
    {
        IServiceMethodCall<Product> CreateProduct(ByValue<Product> product, bool flag1, bool flag2);
    }

    public interface IUsersService
    {
        IServiceMethodCall<UserWithValidationInfo> CreateUser(ByValue<User> user);
    }

    public interface IDocumentService
    {
        IServiceMethodCall<string> GetNextDocumentNumber(DocumentType type);

        IServiceMethodCall<AbstractDocument> GetDocument(DocumentType type, Guid id);

        IServiceMethodCall<DocumentValidationResult> SaveOrUpdateDocumentWithValidation(
            AbstractDocument document, List<ValidationWarning> warnings);

        IServiceMethodCall<List<InvoiceDocumentSimpleListRecord>> GetInvoiceDocumentSimpleRecords(
            DateTime from, DateTime to, DocumentType type, ICollection<DocumentStatus> statuses, object filter, bool flag);

        IServiceMethodCall<List<AbstractDocument>> GetDocuments(DocumentType type, List<Guid> ids);
    }
}

namespace Resto.Stubs
{
    using Resto.Data;

    /// <summary>A call that does its work, under the data lock, when CallSync runs.</summary>
    internal sealed class ServiceMethodCall<T> : IServiceMethodCall<T>
    {
        private readonly Func<BackOfficeState, T> _work;

        public ServiceMethodCall(Func<BackOfficeState, T> work)
        {
            _work = work;
        }

        public T CallSync() => BackOfficeData.Locked(_work);

        // The work is in memory and never waits, so the timeout cannot be reached.
        public T CallSync(TimeSpan timeout) => CallSync();
    }

    internal sealed class EntitiesService : IEntitiesService
    {
        public IServiceMethodCall<EntitiesUpdate> GetEntitiesUpdate(int revision, List<string> entityTypes) =>
            new ServiceMethodCall<EntitiesUpdate>(state => new EntitiesUpdate(
                (entityTypes ?? new List<string>())
                    .SelectMany(type => state.EntitiesOfType(type)
                        .Select(entity => new EntitiesUpdateItem(type, entity.CloneEntity(), false)))
                    .ToList()));
    }

    internal sealed class ProductsService : IProductsService
    {
        public IServiceMethodCall<Product> CreateProduct(ByValue<Product> product, bool flag1, bool flag2) =>
            new ServiceMethodCall<Product>(state => (Product)state.AddProduct(product?.Value).CloneEntity());
    }

    internal sealed class UsersService : IUsersService
    {
        public IServiceMethodCall<UserWithValidationInfo> CreateUser(ByValue<User> user) =>
            new ServiceMethodCall<UserWithValidationInfo>(state => state.AddUser(user?.Value));
    }

    internal sealed class DocumentService : IDocumentService
    {
        public IServiceMethodCall<string> GetNextDocumentNumber(DocumentType type) =>
            new ServiceMethodCall<string>(state => state.TakeDocumentNumber());

        public IServiceMethodCall<AbstractDocument> GetDocument(DocumentType type, Guid id) =>
            new ServiceMethodCall<AbstractDocument>(state =>
                state.Documents.TryGetValue(id, out var document)
                    ? (AbstractDocument)document.CloneEntity()
                    : null);

        public IServiceMethodCall<DocumentValidationResult> SaveOrUpdateDocumentWithValidation(
            AbstractDocument document, List<ValidationWarning> warnings) =>
            new ServiceMethodCall<DocumentValidationResult>(state => state.SaveDocument(document));

        public IServiceMethodCall<List<InvoiceDocumentSimpleListRecord>> GetInvoiceDocumentSimpleRecords(
            DateTime from, DateTime to, DocumentType type, ICollection<DocumentStatus> statuses, object filter, bool flag) =>
            new ServiceMethodCall<List<InvoiceDocumentSimpleListRecord>>(state => state.Documents.Values
                .Where(document => document.Date >= from && document.Date < to
                    && statuses != null && statuses.Contains(document.Status))
                .OrderBy(document => document.Date)
                .Select(document => new InvoiceDocumentSimpleListRecord(document.Id, document.Date))
                .ToList());

        public IServiceMethodCall<List<AbstractDocument>> GetDocuments(DocumentType type, List<Guid> ids) =>
            new ServiceMethodCall<List<AbstractDocument>>(state => (ids ?? new List<Guid>())
                .Where(state.Documents.ContainsKey)
                .Select(id => (AbstractDocument)state.Documents[id].CloneEntity())
                .ToList());
    }
}
