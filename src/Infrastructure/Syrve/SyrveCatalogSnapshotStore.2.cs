/*
 * Stores a local copy of the Syrve catalog (products with their containers, plus suppliers, stores
 * and conceptions) in one file, encrypted with Windows DPAPI. Save maps the public types to
 * private Stored* classes, serializes them to JSON with Newtonsoft, encrypts the bytes and swaps
 * them into place through a temporary file. Load reverses those steps and turns any unreadable,
 * undecryptable or malformed file into a null result instead of an error. Both methods use the
 * same path, and they must use the same Entropy value and machine-wide protection scope for a
 * saved file to load again.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Security.Cryptography;
using InvoiceAI.Application.Importing;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Storage;

namespace InvoiceAI.Infrastructure.Syrve
{
    internal sealed class SyrveCatalogSnapshotStore
    {
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect: if it changes, every existing file
        /// fails to decrypt, and Load then returns null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("InvoiceAI.SyrveCatalog.v1");
        private const string FileName = "syrve-catalog.dat";
        private readonly string _path;

        /// <summary>
        /// Gives the file's location for a company, so each company gets its own snapshot file.
        /// </summary>
        internal static string ResolvePath(string companyId, string primaryCompanyId) =>
            PluginStoragePath.ResolveCompanyScoped(FileName, companyId, primaryCompanyId);

        internal SyrveCatalogSnapshotStore(string path)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
        }

        /// <summary>
        /// Returns null when there is no usable snapshot. Callers treat that as having no cached
        /// catalog, not as an error.
        /// </summary>
        public CatalogSnapshot? Load()
        {
            if (!File.Exists(_path)) return null;
            try
            {
                // LocalMachine scope means any account on this machine can decrypt the file. A
                // file copied from another machine throws CryptographicException here.
                var clear = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.LocalMachine);
                var data = JsonConvert.DeserializeObject<StoredSnapshot>(Encoding.UTF8.GetString(clear));
                // A file with no SavedAtUtc field deserializes with DateTime.MinValue, and that
                // counts as no snapshot.
                if (data is null || data.SavedAtUtc == DateTime.MinValue) return null;
                return new CatalogSnapshot(
                    data.SavedAtUtc,
                    data.Products.Select(ToCatalogProduct).ToList(),
                    new SyrveReferences(
                        data.Suppliers.Select(item => new SyrveSupplier(item.Id, item.Name)).ToList(),
                        data.Stores.Select(item => new SyrveStore(item.Id, item.Name)).ToList(),
                        data.Conceptions.Select(item => new SyrveConception(item.Id, item.Name)).ToList()
                    )
                );
            }
            catch (CryptographicException) { return null; }
            catch (JsonException) { return null; }
            catch (IOException) { return null; }
        }

        private static CatalogProduct ToCatalogProduct(StoredProduct item)
        {
            // Older or hand-made entries may have a null container list, which becomes an empty
            // list.
            var containers = (item.Containers ?? new List<StoredContainer>())
                .Select(container => new CatalogContainer(container.Id, container.Name, container.Ratio))
                .ToList();
            return new CatalogProduct(item.Id, item.Name, item.MainUnitName, item.DefaultContainerId, containers, item.GroupName);
        }

        /// <summary>
        /// A null products argument or null references are saved as empty lists rather than
        /// rejected.
        /// </summary>
        public void Save(IReadOnlyList<CatalogProduct> products, SyrveReferences references, DateTime savedAtUtc)
        {
            var directory = Path.GetDirectoryName(_path);
            // Creates any missing parent folders first, so saving to a new company folder does not
            // fail.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var data = new StoredSnapshot
            {
                SavedAtUtc = savedAtUtc.ToUniversalTime(),
                Products = (products ?? Array.Empty<CatalogProduct>())
                    .Select(item => new StoredProduct
                    {
                        Id = item.Id,
                        Name = item.Name,
                        MainUnitName = item.MainUnitName,
                        DefaultContainerId = item.DefaultContainerId,
                        GroupName = item.GroupName,
                        Containers = item.Containers.Select(container => new StoredContainer
                        {
                            Id = container.Id,
                            Name = container.Name,
                            Ratio = container.Ratio
                        }).ToList()
                    }).ToList(),
                Suppliers = (references?.Suppliers ?? Array.Empty<SyrveSupplier>())
                    .Select(item => new StoredItem { Id = item.Id, Name = item.Name }).ToList(),
                Stores = (references?.Stores ?? Array.Empty<SyrveStore>())
                    .Select(item => new StoredItem { Id = item.Id, Name = item.Name }).ToList(),
                Conceptions = (references?.Conceptions ?? Array.Empty<SyrveConception>())
                    .Select(item => new StoredItem { Id = item.Id, Name = item.Name }).ToList()
            };
            var json = JsonConvert.SerializeObject(data);
            var clear = Encoding.UTF8.GetBytes(json);
            var protectedBytes = ProtectedData.Protect(clear, Entropy, DataProtectionScope.LocalMachine);
            // Gives the temporary file a unique name in the same folder, for example
            // "syrve-catalog.dat.<32 hex digits>.tmp", so the replace or move stays on one volume
            // and two saves cannot collide.
            var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, protectedBytes);
                // Readers see either the old file or the complete new one, never a half-written
                // file. Replace is used when a target already exists because Move cannot overwrite
                // it.
                if (File.Exists(_path)) File.Replace(temp, _path, null);
                else File.Move(temp, _path);
            }
            finally
            {
                // The temp file is left over only if the write, replace or move failed; it is
                // deleted so failed saves do not pile up.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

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
        /// The lists start empty, so a JSON document that lacks one of these fields still yields an
        /// empty list.
        /// </summary>
        private sealed class StoredSnapshot
        {
            public DateTime SavedAtUtc { get; set; }
            public List<StoredProduct> Products { get; set; } = new List<StoredProduct>();
            public List<StoredItem> Suppliers { get; set; } = new List<StoredItem>();
            public List<StoredItem> Stores { get; set; } = new List<StoredItem>();
            public List<StoredItem> Conceptions { get; set; } = new List<StoredItem>();
        }

        private class StoredItem
        {
            public Guid Id { get; set; }
            public string? Name { get; set; }
        }

        /// <summary>
        /// Inherits Id and Name from StoredItem, so products use the same id and name fields as the
        /// reference items.
        /// </summary>
        private sealed class StoredProduct : StoredItem
        {
            public string? MainUnitName { get; set; }
            public Guid? DefaultContainerId { get; set; }
            public string? GroupName { get; set; }
            public List<StoredContainer> Containers { get; set; } = new List<StoredContainer>();
        }

        private sealed class StoredContainer
        {
            public Guid Id { get; set; }
            public string? Name { get; set; }
            /// <summary>
            /// Ratio is copied unchanged into CatalogContainer on load.
            /// </summary>
            public decimal Ratio { get; set; }
        }
    }
}
