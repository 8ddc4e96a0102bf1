/*
 * Loads the reference lists an import needs: suppliers, stores and conceptions. Each list comes
 * from one synchronous entity query through LoadEntities, which other classes also use. Deleted
 * and unnamed entries are dropped, and each list is sorted by name. When the installation is not a
 * chain and a department id is known, stores are narrowed to the current department. Stores whose
 * names repeat get their department name appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Application.Importing;
using Resto.Data;
using Resto.Framework.Data;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// Active suppliers, stores and conceptions through the local SDK client. Outside chain
    /// installations only the stores of the own department are offered.
    /// </summary>
    public sealed class SyrveReferenceCatalog : ISyrveReferenceCatalog
    {
        public SyrveReferences Load()
        {
            List<SyrveSupplier> suppliers = LoadEntities<User>("User")
                .Where(
                    delegate(User user)
                    {
                        // Only users flagged as suppliers with a non-blank company or name are
                        // kept, and that field labels the supplier.
                        return !user.Deleted && user.Supplier && !string.IsNullOrWhiteSpace(user.CompanyOrName);
                    })
                .OrderBy(delegate(User user) { return user.CompanyOrName; })
                .Select(
                    delegate(User user)
                    {
                        return new SyrveSupplier(user.Id, user.CompanyOrName);
                    })
                .ToList();

            List<Store> storeEntities = LoadEntities<Store>("Store")
                .Where(
                    delegate(Store store)
                    {
                        return !store.Deleted && !string.IsNullOrWhiteSpace(store.NameLocal);
                    })
                .ToList();
            // In a chain installation, or when the current department id is unknown, all stores
            // are kept.
            if (!CurrentDepartment.IsChainInstallation && CurrentDepartment.Id.HasValue)
            {
                Guid ownDepartmentId = CurrentDepartment.Id.Value;
                storeEntities = storeEntities.Where(
                    delegate(Store store)
                    {
                        // Stores with no department are kept as well.
                        return store.DepartmentEntity == null || store.DepartmentEntity.Id == ownDepartmentId;
                    }).ToList();
            }

            // Names are grouped case-insensitively, so "Bar" and "bar" count as duplicates. The
            // check runs after the department filter, so a name repeated only in other departments
            // is not marked.
            HashSet<string> ambiguousStoreNames = new HashSet<string>(
                storeEntities
                    .GroupBy(
                        delegate(Store store)
                        {
                            return store.NameLocal;
                        }, StringComparer.OrdinalIgnoreCase)
                    .Where(delegate(IGrouping<string, Store> group) { return group.Count() > 1; })
                    .Select(delegate(IGrouping<string, Store> group) { return group.Key; }),
                StringComparer.OrdinalIgnoreCase);

            // Sorting uses the plain local name, not the display name.
            List<SyrveStore> stores = storeEntities
                .OrderBy(delegate(Store store) { return store.NameLocal; })
                .Select(
                    delegate(Store store)
                    {
                        return new SyrveStore(store.Id, ResolveDisplayName(store, ambiguousStoreNames));
                    })
                .ToList();

            List<SyrveConception> conceptions = LoadEntities<Conception>("Conception")
                .Where(
                    delegate(Conception conception)
                    {
                        // Conceptions use the same deleted and blank-name filter as stores.
                        return !conception.Deleted && !string.IsNullOrWhiteSpace(conception.NameLocal);
                    })
                .OrderBy(delegate(Conception conception) { return conception.NameLocal; })
                .Select(
                    delegate(Conception conception)
                    {
                        return new SyrveConception(conception.Id, conception.NameLocal);
                    })
                .ToList();

            return new SyrveReferences(suppliers, stores, conceptions);
        }

        // Duplicate store names get the name of the store's department appended.
        private static string ResolveDisplayName(Store store, HashSet<string> ambiguousStoreNames)
        {
            // Example: two stores named Kitchen in departments North and South become "Kitchen
            // (North)" and "Kitchen (South)". A third Kitchen without a department name stays
            // "Kitchen".
            if (!ambiguousStoreNames.Contains(store.NameLocal))
            {
                return store.NameLocal;
            }

            string department = store.DepartmentEntity == null ? null : store.DepartmentEntity.NameLocal;
            return string.IsNullOrWhiteSpace(department)
                ? store.NameLocal
                : store.NameLocal + " (" + department + ")";
        }

        /// <summary>
        /// The type name is both sent to the service and compared with each item's Type, so items
        /// of another type are dropped. Entities that do not cast to T are dropped rather than
        /// throwing.
        /// </summary>
        internal static List<T> LoadEntities<T>(string type) where T : PersistedEntity
        {
            IServiceMethodCall<EntitiesUpdate> call =
                Resto.Data.ServiceClientFactory.EntitiesService.GetEntitiesUpdate(
                    0, new List<string> { type });
            EntitiesUpdate update = call.CallSync();
            // A missing reply or item list gives an empty list, so callers never get null.
            if (update == null || update.Items == null)
            {
                return new List<T>();
            }

            return update.Items
                .Where(
                    delegate(EntitiesUpdateItem item)
                    {
                        return !item.Deleted && item.Type == type;
                    })
                .Select(
                    delegate(EntitiesUpdateItem item)
                    {
                        return item.Entity as T;
                    })
                .Where(delegate(T entity) { return entity != null; })
                .ToList();
        }
    }
}
