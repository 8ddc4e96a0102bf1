/*
 * Keeps a per-company catalog snapshot on disk. Save flattens products and the supplier, store and
 * conception references into private DTOs, serializes them to JSON, encrypts the UTF-8 bytes with
 * Windows DPAPI at machine scope and swaps the result in through a temporary file. Load reverses
 * those steps and rebuilds a CatalogSnapshot. It returns null instead of throwing when the file is
 * absent, cannot be read or decrypted, is malformed, or was saved for a different product-type
 * selection. Both methods share only the path fixed at construction and the Entropy bytes, which
 * must match between Protect and Unprotect for the data to decrypt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using InvoiceAI.Application.Importing;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Storage;
using Newtonsoft.Json;

namespace InvoiceAI.Infrastructure.Syrve
{
    internal sealed class SyrveCatalogSnapshotStore
    {
        private const string FileName = "syrve-catalog.dat";

        /// <summary>
        /// Extra entropy mixed into DPAPI; changing these bytes makes every existing snapshot fail
        /// to decrypt, and Load then reports it as absent.
        /// </summary>
        private static readonly byte[] Entropy =
            Encoding.UTF8.GetBytes("InvoiceAI.SyrveCatalog.v1");

        private readonly string _path;

        internal static string ResolvePath(string companyId, string primaryCompanyId)
        {
            return PluginStoragePath.ResolveCompanyScoped(FileName, companyId, primaryCompanyId);
        }

        internal SyrveCatalogSnapshotStore(string path)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
        }

        public CatalogSnapshot Load(CatalogProductTypes types)
        {
            // A missing file is the normal first-run case and yields null without touching DPAPI.
            if (!File.Exists(_path)) return null;
            try
            {
                var encrypted = File.ReadAllBytes(_path);
                // LocalMachine scope lets any account on this machine decrypt the file, but a copy
                // moved to another machine throws CryptographicException, which is caught below.
                var plain = ProtectedData.Unprotect(
                    encrypted, Entropy, DataProtectionScope.LocalMachine);
                var json = Encoding.UTF8.GetString(plain);
                var stored = JsonConvert.DeserializeObject<StoredSnapshot>(json);
                // A JSON body without SavedAtUtc deserializes to DateTime.MinValue and is
                // rejected; a snapshot whose stored ProductTypes differs from the requested types
                // is also treated as absent, so contents saved for another selection are not
                // reused.
                if (stored == null || stored.SavedAtUtc == DateTime.MinValue
                    || stored.ProductTypes != types) return null;
                return new CatalogSnapshot(
                    stored.SavedAtUtc,
                    stored.Products.Select(ToCatalogProduct).ToList(),
                    new SyrveReferences(
                        stored.Suppliers
                            .Select(item => new SyrveSupplier(item.Id, item.Name))
                            .ToList(),
                        stored.Stores
                            .Select(item => new SyrveStore(item.Id, item.Name))
                            .ToList(),
                        stored.Conceptions
                            .Select(item => new SyrveConception(item.Id, item.Name))
                            .ToList()));
            }
            catch (CryptographicException)
            {
                return null;
            }
            catch (JsonException)
            {
                return null;
            }
            // Защита от заблокированного или недоступного файла.
            catch (IOException)
            {
                return null;
            }
        }

        private static CatalogProduct ToCatalogProduct(StoredProduct item)
        {
            // Containers is null when the JSON holds an explicit null, which overrides the
            // property initializer; mapping it to an empty list means every returned product has a
            // container list.
            var containers = (item.Containers ?? new List<StoredContainer>())
                .Select(container => new CatalogContainer(
                    container.Id, container.Name, container.Ratio))
                .ToList();
            return new CatalogProduct(
                item.Id,
                item.Name,
                item.MainUnitName,
                item.DefaultContainerId,
                containers,
                item.GroupName);
        }

        public void Save(
            IReadOnlyList<CatalogProduct> products,
            SyrveReferences references,
            DateTime savedAtUtc,
            CatalogProductTypes types)
        {
            // Path.GetDirectoryName gives an empty result for a bare file name, so a directory is
            // created only when the path names one.
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // A Local or Unspecified savedAtUtc is converted to UTC here, while a Utc value passes
            // unchanged; null products or references are written as empty lists rather than null.
            var stored = new StoredSnapshot
            {
                SavedAtUtc = savedAtUtc.ToUniversalTime(),
                ProductTypes = types,
                Products = (products ?? Array.Empty<CatalogProduct>())
                    .Select(item => new StoredProduct
                    {
                        Id = item.Id,
                        Name = item.Name,
                        MainUnitName = item.MainUnitName,
                        DefaultContainerId = item.DefaultContainerId,
                        GroupName = item.GroupName,
                        Containers = item.Containers
                            .Select(container => new StoredContainer
                            {
                                Id = container.Id,
                                Name = container.Name,
                                Ratio = container.Ratio,
                            })
                            .ToList(),
                    })
                    .ToList(),
                Suppliers = (references?.Suppliers ?? Array.Empty<SyrveSupplier>())
                    .Select(item => new StoredItem { Id = item.Id, Name = item.Name })
                    .ToList(),
                Stores = (references?.Stores ?? Array.Empty<SyrveStore>())
                    .Select(item => new StoredItem { Id = item.Id, Name = item.Name })
                    .ToList(),
                Conceptions = (references?.Conceptions ?? Array.Empty<SyrveConception>())
                    .Select(item => new StoredItem { Id = item.Id, Name = item.Name })
                    .ToList(),
            };
            var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(stored));
            var encrypted = ProtectedData.Protect(
                plain, Entropy, DataProtectionScope.LocalMachine);
            // Уникальное имя временного файла: два одновременных Save (два
            // процесса) иначе перезаписывали бы один общий *.tmp.
            var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, encrypted);
                // File.Replace swaps the finished bytes over an existing snapshot without keeping
                // a backup, and Move covers the first save, so the target is switched to a
                // completely written file rather than written in place.
                if (File.Exists(_path)) File.Replace(temp, _path, null);
                else File.Move(temp, _path);
            }
            finally
            {
                // Runs on success and failure alike: after a successful Replace or Move the temp
                // file is gone, so this only removes leftovers from a failed write or swap.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Immutable result of Load; the lists passed in are held as given, without copying.
        /// </summary>
        internal sealed class CatalogSnapshot
        {
            public DateTime SavedAtUtc { get; }
            public IReadOnlyList<CatalogProduct> Products { get; }
            public SyrveReferences References { get; }

            public CatalogSnapshot(
                DateTime savedAtUtc,
                IReadOnlyList<CatalogProduct> products,
                SyrveReferences references)
            {
                SavedAtUtc = savedAtUtc;
                Products = products;
                References = references;
            }
        }

        /// <summary>
        /// Serialized shape of the file, whose property names become JSON keys. ProductTypes
        /// defaults to Goods, so a file written without that key loads as a Goods snapshot.
        /// </summary>
        private sealed class StoredSnapshot
        {
            public DateTime SavedAtUtc { get; set; }
            public CatalogProductTypes ProductTypes { get; set; } =
                CatalogProductTypes.Goods;
            public List<StoredProduct> Products { get; set; } = new List<StoredProduct>();
            public List<StoredItem> Suppliers { get; set; } = new List<StoredItem>();
            public List<StoredItem> Stores { get; set; } = new List<StoredItem>();
            public List<StoredItem> Conceptions { get; set; } = new List<StoredItem>();
        }

        private class StoredItem
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
        }

        private sealed class StoredProduct : StoredItem
        {
            public string MainUnitName { get; set; }
            public Guid? DefaultContainerId { get; set; }
            public string GroupName { get; set; }
            public List<StoredContainer> Containers { get; set; } =
                new List<StoredContainer>();
        }

        private sealed class StoredContainer
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public decimal Ratio { get; set; }
        }
    }
}
