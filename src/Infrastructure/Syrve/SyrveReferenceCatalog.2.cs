/*
 * Builds the supplier, store and conception lists offered for an import. Each list comes from its
 * own synchronous fetch through LoadEntities, which SyrveProductCreator also uses. Every list
 * drops deleted and nameless entries and is sorted by name under the current culture. Stores get
 * extra handling: on a non-chain installation with a known department, stores of other departments
 * are removed, and stores whose names repeat get their department added to the display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Data;
using Resto.Framework.Data;
using InvoiceAI.Application.Importing;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// Static reference data the Syrve SDK client can resolve for
    /// an import: stores, suppliers (`User.Supplier == true`) and
    /// conceptions. Each accessor snapshots the SDK's live entity list:
    /// nothing transport-level is cached here.
    /// </summary>
    public sealed class SyrveReferenceCatalog : ISyrveReferenceCatalog
    {
        public SyrveReferences Load()
        {
            // A user counts as a supplier only with the supplier flag and a non-blank company or
            // name. Sorting happens before projection, on that same text.
            var suppliers = SyrveReferenceCatalog.LoadEntities<User>("User")
                .Where(user => !user.Deleted && user.Supplier && !String.IsNullOrWhiteSpace(user.CompanyOrName))
                .OrderBy(user => user.CompanyOrName, StringComparer.CurrentCulture)
                .Select(user => new SyrveSupplier(user.Id, user.CompanyOrName))
                .ToList();

            var storeEntities = SyrveReferenceCatalog.LoadEntities<Store>("Store")
                .Where(store => !store.Deleted && !String.IsNullOrWhiteSpace(store.NameLocal))
                .ToList();
            // On a single restaurant the client receives stores of the whole
            // corporation. Keeping only the department of the client's own
            // configuration removes those foreign stores entirely instead of
            // marking them as unresolvable at write time.
            if (!CurrentDepartment.IsChainInstallation && CurrentDepartment.Id.HasValue)
            {
                var ownDepartmentId = CurrentDepartment.Id.Value;
                // Stores with no department are kept. Only stores tied to another department are
                // dropped.
                storeEntities = storeEntities
                    .Where(store => store.DepartmentEntity == null
                        || store.DepartmentEntity.Id == ownDepartmentId)
                    .ToList();
            }
            // Duplicates are counted after the department filter and ignore case, so "Bar" and
            // "BAR" form one ambiguous name.
            var ambiguousStoreNames = new HashSet<String>(
                storeEntities.GroupBy(store => store.NameLocal, StringComparer.OrdinalIgnoreCase)
                    .Where(group => group.Count() > 1)
                    .Select(group => group.Key),
                StringComparer.OrdinalIgnoreCase);
            // Sorting uses the bare store name. For example, two stores named Bar in departments
            // North and South show as "Bar (North)" and "Bar (South)".
            var stores = storeEntities
                .OrderBy(store => store.NameLocal, StringComparer.CurrentCulture)
                .Select(store => new SyrveStore(store.Id, ResolveDisplayName(store, ambiguousStoreNames)))
                .ToList();

            var conceptions = SyrveReferenceCatalog.LoadEntities<Conception>("Conception")
                .Where(conception => !conception.Deleted && !String.IsNullOrWhiteSpace(conception.NameLocal))
                .OrderBy(conception => conception.NameLocal, StringComparer.CurrentCulture)
                .Select(conception => new SyrveConception(conception.Id, conception.NameLocal))
                .ToList();

            return new SyrveReferences(suppliers, stores, conceptions);
        }

        private static String ResolveDisplayName(Store store, HashSet<String> ambiguousStoreNames)
        {
            if (!ambiguousStoreNames.Contains(store.NameLocal)) return store.NameLocal;
            var department = store.DepartmentEntity?.NameLocal;
            // Without a usable department name the bare store name is kept, so two entries can
            // still share a label.
            return String.IsNullOrWhiteSpace(department)
                ? store.NameLocal
                : store.NameLocal + " (" + department + ")";
        }

        /// <summary>
        /// Both the item's type tag and the cast to T must match, and entities of another class are
        /// dropped without notice. A null update or item list gives an empty list.
        /// </summary>
        internal static List<T> LoadEntities<T>(String type) where T : PersistedEntity
        {
            var request = ServiceClientFactory.EntitiesService.GetEntitiesUpdate(0, new List<String> { type });
            var update = request.CallSync();
            if (update == null || update.Items == null) return new List<T>();
            return update.Items
                .Where(item => !item.Deleted && item.Type == type)
                .Select(item => item.Entity as T)
                .Where(entity => entity != null)
                .ToList();
        }
    }
}
