/*
 * Keeps one company's learned matching memory: recognized supplier names, supplier codes,
 * supplier-product links, stores, packages, last prices and product names, all held in one
 * LearningData graph behind a single lock. Lookups only read that graph, while Remember learns
 * from an import and AdoptHistory learns from past invoices, and both save at once. Every
 * shareable change is queued in SyncDirty as a "kind|key" identity. Sync callers read
 * PendingEntries, confirm with MarkPushed, merge pulled entries with Apply and then call Persist,
 * because those calls only set _unsaved. The file is DPAPI-protected JSON that is swapped in
 * through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Newtonsoft.Json;

using InvoiceAI.Application;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Application.History;
using InvoiceAI.Application.Matching;
using InvoiceAI.Application.OrgMemory;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Storage;

namespace InvoiceAI.Infrastructure.Learning
{
	public sealed class InvoiceLearningStore : IProductMemory, IOrgMemoryStore, IHistoryMemory
	{
		/// <summary>
		/// The whole persisted memory, serialized as one JSON object. Keys use GUIDs in 32-digit
		/// "N" form joined by ':', GUID values are kept as "D" text, and every dictionary compares
		/// keys ordinally.
		/// </summary>
		internal sealed class LearningData
		{
			/// <summary>
			/// Normalized recognized supplier name to supplier GUID. Remember overwrites it, while
			/// history adoption only fills names that are absent.
			/// </summary>
			public Dictionary<string, string> SupplierByRecognizedName { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);

			/// <summary>
			/// Key is "supplierN:normalizedCode" and the value is the product GUID.
			/// </summary>
			public Dictionary<string, string> ProductBySupplierCode { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);

			/// <summary>
			/// Supplier N-key to the set of product N-keys seen with it; this class adds links but
			/// never removes them.
			/// </summary>
			public Dictionary<string, HashSet<string>> ProductsBySupplier { get; set; } = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

			/// <summary>
			/// Key comes from SupplierProductKey and the value is the store GUID for that pair.
			/// </summary>
			public Dictionary<string, string> StoreBySupplierProduct { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);

			/// <summary>
			/// Product N-key to its package; the entry's serialized text is what sync sends and
			/// compares.
			/// </summary>
			public Dictionary<string, PackageLearningEntry> PackageByProduct { get; set; } = new Dictionary<string, PackageLearningEntry>(StringComparer.Ordinal);

			/// <summary>
			/// Uses the same key as StoreBySupplierProduct. It stays local, since no sync kind
			/// reads or writes prices.
			/// </summary>
			public Dictionary<string, decimal> LastPriceBySupplierProduct { get; set; } = new Dictionary<string, decimal>(StringComparer.Ordinal);

			/// <summary>
			/// Backing storage handed to ProductNameMemory, which does every read and write of it.
			/// </summary>
			public Dictionary<string, Dictionary<string, NameMemoryEntry>> ProductNamesBySupplier { get; set; } = new Dictionary<string, Dictionary<string, NameMemoryEntry>>(StringComparer.Ordinal);

			/// <summary>The shared memory's per-company cursor.</summary>
			public long SyncCursor { get; set; }

			/// <summary>
			/// Raised by MarkSeeded; nothing in this class clears it.
			/// </summary>
			public bool SyncSeeded { get; set; }
			/// <summary>One bootstrap read of the server's remember settings has
			/// been completed (the other half of making the editor's sharing
			/// button appear).</summary>
			public bool SyncServerStateKnown { get; set; }

			/// <summary>The adopted historical prefill, its date bounds and
			/// totals (null until HistoricalPrefill has run once).</summary>
			public HistoryPrefillRecord HistoryPrefill { get; set; }

			/// Entry identities changed locally and awaiting a push.
			public HashSet<string> SyncDirty { get; set; } = new HashSet<string>(StringComparer.Ordinal);
		}

		/// <summary>
		/// Converts a package entry to and from the JSON text used as its sync value.
		/// RememberPackage and ApplyPackage detect changes by comparing this text, so equal entries
		/// must serialize identically.
		/// </summary>
		private static class PackageValue
		{
			private sealed class Shape
			{
				/// <summary>
				/// Held as invariant-culture text and parsed back with decimal.TryParse, so no
				/// culture setting alters it.
				/// </summary>
				public string Ratio { get; set; }
				public string UnitName { get; set; }
				public Guid? ContainerId { get; set; }
			}
			private const decimal Trailing = 1.0000000000000000000000000000m;
			public static string Serialize(PackageLearningEntry entry)
			{
				Shape shape = new Shape();
				// Dividing by Trailing changes only the decimal's scale, not its value, so ratios
				// such as 2.0 and 2.00 produce the same text.
				shape.Ratio = (entry.Ratio / Trailing).ToString(CultureInfo.InvariantCulture);
				shape.UnitName = entry.UnitName;
				shape.ContainerId = entry.ContainerId;
				return JsonConvert.SerializeObject(shape);
			}

			/// <summary>
			/// Returns false with a null entry for malformed JSON, an unparsable ratio, or a ratio
			/// of zero or less. Only JsonException is caught, so other exception types propagate.
			/// </summary>
			public static bool TryParse(string json, out PackageLearningEntry entry)
			{
				entry = null;
				try
				{
					Shape shape = JsonConvert.DeserializeObject<Shape>(json);
					decimal ratio;
					if (shape == null || !decimal.TryParse(shape.Ratio, NumberStyles.Number, CultureInfo.InvariantCulture, out ratio) || ratio <= decimal.Zero)
					{
						return false;
					}
					entry = new PackageLearningEntry
					{
						Ratio = ratio,
						UnitName = shape.UnitName,
						ContainerId = shape.ContainerId
					};
					return true;
				}
				catch (JsonException)
				{
					return false;
				}
			}
		}
		private const string FileName = "invoice-learning.dat";
		/// <summary>
		/// Parsing splits at the first occurrence, so a normalized code or name after the supplier
		/// part may itself contain ':'.
		/// </summary>
		private const char KeySeparator = ':';
		/// <summary>
		/// Extra entropy for ProtectedData; changing it makes existing files undecryptable, and
		/// Load would then set them aside.
		/// </summary>
		private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("InvoiceAI.ImportLearning.v1");
		private readonly string _path;
		private readonly Func<DateTime> _clock;
		/// <summary>
		/// Guards _data, _names and _unsaved; every public member takes it.
		/// </summary>
		private readonly object _gate = new object();
		private LearningData _data;
		private ProductNameMemory _names;
		/// <summary>
		/// True when a change has not been written yet; Persist writes only then. Remember and
		/// AdoptHistory save directly instead.
		/// </summary>
		private bool _unsaved;
		/// <summary>The path of this company's memory file (the
		/// primary company's file when the path is not company-scoped).</summary>
		internal static string ResolvePath(string companyId, string primaryCompanyId)
		{
			return PluginStoragePath.ResolveCompanyScoped("invoice-learning.dat", companyId, primaryCompanyId);
		}


		internal InvoiceLearningStore(string path)
			: this(path, () => DateTime.UtcNow)
		{
		}

		internal InvoiceLearningStore(string path, Func<DateTime> clock)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}
			if (clock == null)
			{
				throw new ArgumentNullException("clock");
			}
			_path = path;
			_clock = clock;
			// Load runs before any lookup, so a missing file gives an empty memory and an
			// unreadable one is set aside first.
			_data = Load();
			// One name store backs both the production learning and the
			// historical adoption, so its prune rule (the history flag) is
			// applied on every Add and TrimAll however it mutates.
			_names = new ProductNameMemory(_data.ProductNamesBySupplier, _clock);
		}

		/// <summary>
		/// Lookup is by normalized text, so case and whitespace runs do not matter. Blank or
		/// unknown names and stored values that are not GUIDs all give null.
		/// </summary>
		public Guid? FindSupplier(string recognizedSupplier)
		{
			lock (_gate)
			{
				return Find(_data.SupplierByRecognizedName, Normalize(recognizedSupplier));
			}
		}
		public Guid? FindProductBySupplierCode(Guid supplierID, string supplierCode)
		{
			if (supplierID == Guid.Empty || string.IsNullOrWhiteSpace(supplierCode))
			{
				return null;
			}
			lock (_gate)
			{
				// Example key: the supplier GUID in "N" form, then ':', then the normalized code,
				// so code " AB  12 " becomes "...:ab 12".
				return Find(_data.ProductBySupplierCode, supplierID.ToString("N") + ':' + Normalize(supplierCode));
			}
		}

		public ISet<Guid> ProductsOf(Guid supplierID)
		{
			// A new set is built under the lock, so callers can enumerate it without holding the
			// lock; stored ids that fail to parse are skipped.
			HashSet<Guid> result = new HashSet<Guid>();
			lock (_gate)
			{
				HashSet<string> values;
				if (supplierID == Guid.Empty || !_data.ProductsBySupplier.TryGetValue(supplierID.ToString("N"), out values))
				{
					return result;
				}
				foreach (string value in values)
				{
					Guid guid;
					if (Guid.TryParse(value, out guid))
					{
						result.Add(guid);
					}
				}
				return result;
			}
		}

		public Guid? FindProductByName(Guid supplierID, string name)
		{
			lock (_gate)
			{
				return _names.Find(supplierID, name);
			}
		}

		public RecalledProduct FindProductBySimilarName(Guid supplierID, string name)
		{
			lock (_gate)
			{
				return _names.FindSimilar(supplierID, name);
			}
		}
		public Guid? FindStore(Guid supplierID, Guid productID)
		{
			if (supplierID == Guid.Empty || productID == Guid.Empty)
			{
				return null;
			}
			lock (_gate)
			{
				return Find(_data.StoreBySupplierProduct, SupplierProductKey(supplierID, productID));
			}
		}

		public PackageLearningEntry FindPackage(Guid productID)
		{
			if (productID == Guid.Empty)
			{
				return null;
			}
			lock (_gate)
			{
				PackageLearningEntry value;
				// Returns the stored entry object itself.
				return _data.PackageByProduct.TryGetValue(productID.ToString("N"), out value) ? value : null;
			}
		}

		public decimal? FindLastPrice(Guid supplierID, Guid productID)
		{
			if (supplierID == Guid.Empty || productID == Guid.Empty)
			{
				return null;
			}
			lock (_gate)
			{
				decimal price;
				// Null means no positive price was recorded for the pair.
				return _data.LastPriceBySupplierProduct.TryGetValue(SupplierProductKey(supplierID, productID), out price) ? price : (decimal?)null;
			}
		}

		/// Remembers that a supplier uses a supplier -> product correspondence, the docs' link to the store and the package.
		public void Remember(Guid supplierID, string recognizedSupplier, Guid? headerStoreID, IEnumerable<ParsedLine> lines)
		{
			// With a Guid.Empty supplier nothing is learned and nothing is saved.
			if (supplierID == Guid.Empty)
			{
				return;
			}
			lock (_gate)
			{
				string supplierName = Normalize(recognizedSupplier);
				if (!string.IsNullOrEmpty(supplierName))
				{
					// Overwrites any earlier supplier for this name; SetShared queues it only when
					// the value actually changes.
					SetShared(_data.SupplierByRecognizedName, "supplier_name", supplierName, supplierID.ToString("D"));
				}
				foreach (ParsedLine line in lines ?? Enumerable.Empty<ParsedLine>())
				{
					if (!line.MatchedProductId.HasValue)
					{
						continue;
					}
					Guid productID = line.MatchedProductId.Value;
					// Only confirmed lines teach product identity (supplier link, name, code).
					// Store, package and price below are learned from any matched line.
					if (IsConfirmed(line))
					{
						RememberIdentity(supplierID, line, productID);
					}
					// The line's own store takes precedence over the header store.
					Guid? storeID = line.StoreId ?? headerStoreID;
					if (storeID.HasValue)
					{
						SetShared(_data.StoreBySupplierProduct, "store", SupplierProductKey(supplierID, productID), storeID.Value.ToString("D"));
					}
					// A package is learned from a manual edit or from a resolving source; None,
					// Unresolved and UnitConversion do not count.
					bool resolvedBySource = line.PackageSource != PackageSource.None && line.PackageSource != PackageSource.Unresolved && line.PackageSource != PackageSource.UnitConversion;
					if (line.PackageManuallyEdited || resolvedBySource)
					{
						RememberPackage(productID, new PackageLearningEntry
						{
							Ratio = line.PackageRatio,
							UnitName = line.Unit,
							ContainerId = line.PackageContainerId
						});
					}
					if (line.UnitPriceWithoutVat.HasValue && line.UnitPriceWithoutVat.Value > decimal.Zero)
					{
						// The latest import wins; prices are never queued for sync.
						_data.LastPriceBySupplierProduct[SupplierProductKey(supplierID, productID)] = line.UnitPriceWithoutVat.Value;
					}
				}
				// Saved at once under the lock, even when nothing changed.
				Save();
			}
		}
		private static bool IsConfirmed(ParsedLine line)
		{
			return line.ManuallySelected || line.Confirmed || line.LearnedMatch;
		}

		/// <summary>
		/// Each of the three facts is queued separately, and only when it is new or changed.
		/// </summary>
		private void RememberIdentity(Guid supplierID, ParsedLine line, Guid productID)
		{
			string supplierKey = supplierID.ToString("N");
			HashSet<string> products;
			if (!_data.ProductsBySupplier.TryGetValue(supplierKey, out products))
			{
				_data.ProductsBySupplier[supplierKey] = products = new HashSet<string>(StringComparer.Ordinal);
			}
			string productKey = productID.ToString("N");
			if (products.Add(productKey))
			{
				MarkShared("supplier_product", supplierKey + ":" + productKey);
			}
			// ProductNameMemory returns the name key to share, or null, in which case no name
			// delta is queued.
			string nameKey = _names.Remember(supplierID, line.Name, productID);
			if (nameKey != null)
			{
				MarkShared("name", supplierKey + ":" + nameKey);
			}
			string supplierCode = Normalize(line.SupplierCode);
			if (!string.IsNullOrEmpty(supplierCode))
			{
				SetShared(_data.ProductBySupplierCode, "supplier_code", supplierKey + ":" + supplierCode, productID.ToString("D"));
			}
		}
		private void RememberPackage(Guid productID, PackageLearningEntry entry)
		{
			string key = productID.ToString("N");
			PackageLearningEntry value;
			// Change is judged on serialized text, so an equal ratio, unit and container leaves
			// the dirty set untouched while the stored object is still replaced.
			bool changed = !_data.PackageByProduct.TryGetValue(key, out value) || PackageValue.Serialize(value) != PackageValue.Serialize(entry);
			_data.PackageByProduct[key] = entry;
			if (changed)
			{
				MarkShared("package", key);
			}
		}

		private void SetShared(IDictionary<string, string> values, string kind, string key, string value)
		{
			string existing;
			// Example: setting the same "store" value twice writes once and queues one identity.
			if (values.TryGetValue(key, out existing) && existing == value)
			{
				return;
			}
			values[key] = value;
			MarkShared(kind, key);
		}

		private void MarkShared(string kind, string key)
		{
			// An identity looks like "store|<supplierN>:<productN>". The set dedupes repeated
			// changes, and the value sent is read at push time, not at marking time.
			_data.SyncDirty.Add(kind + "|" + key);
		}

		/// <summary>
		/// Only decryption and JSON errors are handled; other exceptions, such as I/O errors, reach
		/// the constructor.
		/// </summary>
		private LearningData Load()
		{
			if (!File.Exists(_path))
			{
				return new LearningData();
			}
			try
			{
				// LocalMachine scope binds the data to this machine rather than to a user account.
				byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.LocalMachine);
				// A file holding JSON null gives an empty memory instead of a null graph.
				return JsonConvert.DeserializeObject<LearningData>(Encoding.UTF8.GetString(data)) ?? new LearningData();
			}
			catch (Exception exception) when (exception is CryptographicException || exception is JsonException)
			{
				// Never delete the file (memory feeding back after recovery);
				// set it aside once and let an empty memory start
				string aside = UnreadableStorage.SetAside(_path, _clock());
				AppLog.Warn("Learning", "the memory file cannot be read, it is set aside as " + aside + " and an empty memory starts", exception);
				return new LearningData();
			}
		}

		/// <summary>
		/// Writes a temporary file beside the target and swaps it in with File.Replace, or
		/// File.Move when no target exists yet, so a failed write leaves the previous file in
		/// place. The finally block removes the temporary file if the swap did not consume it.
		/// </summary>
		private void Save()
		{
			string directoryName = Path.GetDirectoryName(_path);
			if (!string.IsNullOrEmpty(directoryName))
			{
				Directory.CreateDirectory(directoryName);
			}
			_unsaved = false;
			byte[] bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(_data)), Entropy, DataProtectionScope.LocalMachine);
			// A unique suffix keeps two saves from colliding on one temporary name.
			string tempPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try
			{
				File.WriteAllBytes(tempPath, bytes);
				if (File.Exists(_path))
				{
					File.Replace(tempPath, _path, null);
				}
				else
				{
					File.Move(tempPath, _path);
				}
			}
			finally
			{
				if (File.Exists(tempPath))
				{
					File.Delete(tempPath);
				}
			}
		}

		private static Guid? Find(IDictionary<string, string> values, string key)
		{
			string value;
			// Returns null for an empty key, a missing key or a value that is not a GUID, so
			// absent and corrupt entries look the same to callers.
			if (string.IsNullOrEmpty(key) || values == null || !values.TryGetValue(key, out value))
			{
				return null;
			}
			Guid result;
			if (!Guid.TryParse(value, out result))
			{
				return null;
			}
			return result;
		}

		private static string SupplierProductKey(Guid supplierID, Guid productID)
		{
			return supplierID.ToString("N") + ":" + productID.ToString("N");
		}

		private static string Normalize(string value)
		{
			// Trims, lower-cases with invariant rules and collapses each whitespace run to one
			// space, so "  Acme\tFOODS " gives "acme foods". Null or blank input gives "", which
			// callers treat as nothing to store or find.
			if (!string.IsNullOrWhiteSpace(value))
			{
				return string.Join(" ", value.Trim().ToLowerInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
			}
			return "";
		}
		/// <summary>
		/// Null until AdoptHistory has run once; each run replaces it.
		/// </summary>
		public HistoryPrefillRecord Prefill
		{
			get
			{
				lock (_gate)
				{
					return _data.HistoryPrefill;
				}
			}
		}

		/// <summary>
		/// Drops nulls and invoices without a supplier and processes the rest newest first, so for
		/// first-writer-wins facts the most recent invoice decides. Adoption only fills gaps and
		/// never overwrites what Remember or sync learned. Counts build up in the returned
		/// HistoryAdoption, which is also recorded as the prefill, and the file is saved before
		/// returning.
		/// </summary>
		public HistoryAdoption AdoptHistory(IReadOnlyList<HistoricalInvoice> invoices, DateTime sinceUtc, DateTime nowUtc)
		{
			HistoryAdoption result = new HistoryAdoption();
			lock (_gate)
			{
				foreach (HistoricalInvoice invoice in (invoices ?? new List<HistoricalInvoice>()).Where(delegate (HistoricalInvoice invoice)
				{
					return invoice != null && invoice.SupplierId != Guid.Empty;
				}).OrderByDescending(delegate (HistoricalInvoice invoice)
				{
					return invoice.Date;
				}))
				{
					AdoptInvoice(invoice, result);
				}
				// The prune-on-Add rule was evaluated against the new age
				// boundaries as each pair was adopted; one pass now brings
				// the whole store in line and tightens ownership where the
				// production learning won a pair since the last prune.
				_names.TrimAll();
				_data.HistoryPrefill = new HistoryPrefillRecord
				{
					DoneAtUtc = nowUtc,
					SinceUtc = sinceUtc,
					Invoices = result.Invoices,
					Lines = result.Lines,
					Added = result.Added
				};
				Save();
				return result;
			}
		}

		private void AdoptInvoice(HistoricalInvoice invoice, HistoryAdoption adoption)
		{
			// Lines without a product are ignored; an invoice with none of them counts for
			// nothing, not even its supplier name.
			List<HistoricalLine> lines = invoice.Lines.Where(line => line != null && line.ProductId != Guid.Empty).ToList();
			if (lines.Count == 0)
			{
				return;
			}
			adoption.Invoices++;
			string supplierText = invoice.SupplierId.ToString("N");
			string recognized = Normalize(invoice.SupplierName);
			if (recognized.Length > 0)
			{
				// AddMissing keeps an existing mapping, so the newest invoice carrying a name
				// decides its supplier.
				if (AddMissing(_data.SupplierByRecognizedName, "supplier_name", recognized, invoice.SupplierId.ToString("D")))
				{
					adoption.SupplierNames++;
				}
			}
			foreach (HistoricalLine line in lines)
			{
				adoption.Lines++;
				string productText = line.ProductId.ToString("N");
				HashSet<string> products;
				if (!_data.ProductsBySupplier.TryGetValue(supplierText, out products))
				{
					_data.ProductsBySupplier[supplierText] = products = new HashSet<string>(StringComparer.Ordinal);
				}
				if (products.Add(productText))
				{
					MarkShared("supplier_product", supplierText + ":" + productText);
					adoption.SupplierProducts++;
				}
				string code = Normalize(line.SupplierCode);
				if (code.Length > 0)
				{
					if (AddMissing(_data.ProductBySupplierCode, "supplier_code", supplierText + ":" + code, line.ProductId.ToString("D")))
					{
						adoption.Codes++;
					}
				}
				// An empty key from NameKey.Of means there is no name to remember.
				string recalledName = NameKey.Of(line.PrintedName);
				if (recalledName.Length > 0)
				{
					Guid? existingName = _names.Get(supplierText, recalledName);
					if (!existingName.HasValue)
					{
						// produced single, so it joins the shared set - but
						// never displaces an existing pair
						_names.Adopt(supplierText, recalledName, line.ProductId);
						MarkShared("name", supplierText + ":" + recalledName);
						adoption.Names++;
					}
				}
				// A line store wins over the document one, and a line without
				// its own store still relinks when the header carried one -
				// the invoice-details form prefills the header store.
				string storeKey = SupplierProductKey(invoice.SupplierId, line.ProductId);
				Guid? storeValue = line.StoreId ?? invoice.HeaderStoreId;
				// Guid.Empty stores are skipped as well as missing ones.
				if (storeValue.HasValue && storeValue.Value != Guid.Empty && AddMissing(_data.StoreBySupplierProduct, "store", storeKey, storeValue.Value.ToString("D")))
				{
					adoption.Stores++;
				}
				// Uses the same key as the store map; a pair already priced by Remember or by a
				// newer invoice keeps its price.
				if (line.PriceWithoutVat.HasValue && line.PriceWithoutVat.Value > decimal.Zero && !_data.LastPriceBySupplierProduct.ContainsKey(storeKey))
				{
					// date-desc processing means the first value seen is the newest
					_data.LastPriceBySupplierProduct[storeKey] = line.PriceWithoutVat.Value;
					adoption.Prices++;
				}
			}
		}

		/// <summary>
		/// Returns true only when it added, which callers use for counting. An existing value, even
		/// a different one, stays.
		/// </summary>
		private bool AddMissing(IDictionary<string, string> values, string kind, string key, string value)
		{
			if (values.ContainsKey(key))
			{
				return false;
			}
			values[key] = value;
			MarkShared(kind, key);
			return true;
		}

		/// Whether the first-run push has happened (the stamp shortcut and
		/// the conservative seed guard).
		public bool IsSeeded
		{
			get
			{
				lock (_gate)
				{
					return _data.SyncSeeded;
				}
			}
		}

		/// Whether the server's remember settings have been read once
		/// (gates the editor's sharing button).
		public bool ServerStateKnown
		{
			get
			{
				lock (_gate)
				{
					return _data.SyncServerStateKnown;
				}
			}
		}

		/// The shared memory's per-company cursor.
		public long Cursor
		{
			get
			{
				lock (_gate)
				{
					return _data.SyncCursor;
				}
			}
		}
		/// <summary>
		/// A snapshot of every shareable fact as kind, key and value, with GUID values in "D" form.
		/// Unparsable GUID values are left out, prices and sync flags are never included, and
		/// supplier_product entries carry an empty value.
		/// </summary>
		public IReadOnlyList<MemoryEntry> AllEntries()
		{
			lock (_gate)
			{
				List<MemoryEntry> result = new List<MemoryEntry>();
				foreach (KeyValuePair<string, string> pair in _data.SupplierByRecognizedName)
				{
					AddGuidEntry(result, "supplier_name", pair.Key, pair.Value);
				}
				foreach (KeyValuePair<string, string> pair in _data.ProductBySupplierCode)
				{
					AddGuidEntry(result, "supplier_code", pair.Key, pair.Value);
				}
				foreach (KeyValuePair<string, HashSet<string>> pair in _data.ProductsBySupplier)
				{
					foreach (string id in pair.Value)
					{
						result.Add(new MemoryEntry("supplier_product", pair.Key + ":" + id, ""));
					}
				}
				foreach (KeyValuePair<string, string> pair in _data.StoreBySupplierProduct)
				{
					AddGuidEntry(result, "store", pair.Key, pair.Value);
				}
				foreach (KeyValuePair<string, PackageLearningEntry> pair in _data.PackageByProduct)
				{
					result.Add(new MemoryEntry("package", pair.Key, PackageValue.Serialize(pair.Value)));
				}
				foreach (KeyValuePair<string, Guid> pair in _names.All())
				{
					result.Add(new MemoryEntry("name", pair.Key, pair.Value.ToString("D")));
				}
				return result;
			}
		}
		/// <summary>
		/// Returns up to max dirty entries in ordinal identity order, each with its current value;
		/// a max of zero or less returns nothing. Identities whose fact no longer exists are
		/// dropped from the dirty set, which only _unsaved records, so Persist is needed to keep
		/// that. Returned entries stay dirty until MarkPushed.
		/// </summary>
		public IReadOnlyList<MemoryEntry> PendingEntries(int max)
		{
			lock (_gate)
			{
				List<MemoryEntry> result = new List<MemoryEntry>();
				List<string> stale = new List<string>();
				foreach (string identity in _data.SyncDirty.OrderBy(item => item, StringComparer.Ordinal))
				{
					if (result.Count >= max)
					{
						break;
					}
					// Split at the first '|': kinds never contain it, while keys might.
					int split = identity.IndexOf('|');
					string kind = identity.Substring(0, split);
					string key = identity.Substring(split + 1);
					string value;
					if (TryCurrentValue(kind, key, out value))
					{
						// key and value are read under the same lock, so one
						// pair's key is never sent with another pair's value
						result.Add(new MemoryEntry(kind, key, value));
					}
					else
					{
						// The value was removed locally after this identity was
						// queued (e.g. a pair expired off the good-faith horizon) -
						// there is nothing to push, so stop repushing it forever.
						stale.Add(identity);
					}
				}
				foreach (string identity in stale)
				{
					_data.SyncDirty.Remove(identity);
				}
				if (stale.Count > 0)
				{
					_unsaved = true;
				}
				return result;
			}
		}

		/// <summary>
		/// The flag is only ever raised; Persist writes it later.
		/// </summary>
		public void MarkSeeded()
		{
			lock (_gate)
			{
				if (_data.SyncSeeded)
				{
					return;
				}
				_data.SyncSeeded = true;
				_unsaved = true;
			}
		}

		public void MarkServerStateKnown()
		{
			lock (_gate)
			{
				if (_data.SyncServerStateKnown)
				{
					return;
				}
				_data.SyncServerStateKnown = true;
				_unsaved = true;
			}
		}

		/// <summary>
		/// Clears an identity only when the pushed value still matches memory or the fact is gone.
		/// Example: a store pushed as A and since changed to B stays dirty and goes out as B on a
		/// later PendingEntries.
		/// </summary>
		public void MarkPushed(IReadOnlyList<MemoryEntry> pushed)
		{
			lock (_gate)
			{
				foreach (MemoryEntry entry in pushed)
				{
					string current;
					if (TryCurrentValue(entry.Kind, entry.Key, out current) && current != entry.Value)
					{
						continue; // a newer local change - it pushes on its turn so the merge order holds
					}
					if (_data.SyncDirty.Remove(entry.Identity))
					{
						_unsaved = true;
					}
				}
			}
		}
		/// <summary>
		/// Skips pulled entries whose identity is still dirty locally, so an unpushed local change
		/// is not overwritten before it goes out. Applied values are not marked dirty, so they are
		/// not sent back. The cursor only moves forward: receiving 40 after 42 keeps 42.
		/// </summary>
		public void Apply(IReadOnlyList<MemoryEntry> entries, long cursor)
		{
			lock (_gate)
			{
				foreach (MemoryEntry entry in entries)
				{
					if (!_data.SyncDirty.Contains(entry.Identity) && ApplyEntry(entry))
					{
						_unsaved = true;
					}
				}
				// Brings names adopted in this batch in line with ProductNameMemory's prune rule
				// in one pass, as AdoptHistory does.
				_names.TrimAll();
				if (cursor > _data.SyncCursor)
				{
					_data.SyncCursor = cursor;
					_unsaved = true;
				}
			}
		}

		/// <summary>
		/// With nothing pending this does nothing.
		/// </summary>
		public void Persist()
		{
			lock (_gate)
			{
				if (_unsaved)
				{
					Save();
				}
			}
		}

		/// The current memory value of one delta entry (false when it is gone locally).
		private bool TryCurrentValue(string kind, string key, out string value)
		{
			value = null;
			// Values come back in the same form AllEntries and the Apply methods use ("D" GUIDs,
			// package JSON, "" for links), so MarkPushed's string comparison holds. Unknown kinds
			// read as gone.
			switch (kind)
			{
				case "supplier_name":
					return TryGuidValue(_data.SupplierByRecognizedName, key, out value);
				case "supplier_code":
					return TryGuidValue(_data.ProductBySupplierCode, key, out value);
				case "store":
					return TryGuidValue(_data.StoreBySupplierProduct, key, out value);
				case "supplier_product":
				{
					int split = key.IndexOf(KeySeparator);
					HashSet<string> products;
					// A key needs a non-empty supplier part before the first ':'.
					if (split > 0 && _data.ProductsBySupplier.TryGetValue(key.Substring(0, split), out products) && products.Contains(key.Substring(split + 1)))
					{
						value = "";
						return true;
					}
					return false;
				}
				case "package":
				{
					PackageLearningEntry package;
					if (!_data.PackageByProduct.TryGetValue(key, out package))
					{
						return false;
					}
					value = PackageValue.Serialize(package);
					return true;
				}
				case "name":
				{
					int split = key.IndexOf(KeySeparator);
					Guid? product = split > 0 ? _names.Get(key.Substring(0, split), key.Substring(split + 1)) : null;
					if (!product.HasValue)
					{
						return false;
					}
					value = product.Value.ToString("D");
					return true;
				}
				default:
					return false;
			}
		}

		private bool ApplyEntry(MemoryEntry entry)
		{
			// Returns true only when memory changed; unknown kinds and malformed entries are
			// ignored without any report.
			switch (entry.Kind)
			{
				case "supplier_name":
					return ApplyGuid(_data.SupplierByRecognizedName, entry);
				case "supplier_code":
					return ApplyGuid(_data.ProductBySupplierCode, entry);
				case "store":
					return ApplyGuid(_data.StoreBySupplierProduct, entry);
				case "supplier_product":
					return ApplySupplierProduct(entry.Key);
				case "package":
					return ApplyPackage(entry);
				case "name":
					return ApplyName(entry);
				default:
					return false;
			}
		}

		private static bool ApplyGuid(IDictionary<string, string> values, MemoryEntry entry)
		{
			Guid value;
			// Rejects an empty key or a value that is not a GUID, stores the value in "D" form,
			// and reports no change when it already matches. The key is not checked beyond being
			// non-empty.
			if (entry.Key.Length == 0 || !Guid.TryParse(entry.Value, out value))
			{
				return false;
			}
			string normalized = value.ToString("D");
			string current;
			if (values.TryGetValue(entry.Key, out current) && current == normalized)
			{
				return false;
			}
			values[entry.Key] = normalized;
			return true;
		}

		private bool ApplySupplierProduct(string key)
		{
			int split = key.IndexOf(KeySeparator);
			// Both halves must be exact 32-digit "N" GUIDs, the form RememberIdentity writes.
			if (split <= 0 || !IsGuidN(key.Substring(0, split)) || !IsGuidN(key.Substring(split + 1)))
			{
				return false;
			}
			string supplier = key.Substring(0, split);
			HashSet<string> products;
			if (!_data.ProductsBySupplier.TryGetValue(supplier, out products))
			{
				_data.ProductsBySupplier[supplier] = products = new HashSet<string>(StringComparer.Ordinal);
			}
			return products.Add(key.Substring(split + 1));
		}

		private bool ApplyPackage(MemoryEntry entry)
		{
			PackageLearningEntry package;
			if (!IsGuidN(entry.Key) || !PackageValue.TryParse(entry.Value, out package))
			{
				return false;
			}
			PackageLearningEntry current;
			// The incoming text is compared with this side's serialization, so any formatting
			// difference counts as a change and the parsed entry replaces the stored one.
			if (_data.PackageByProduct.TryGetValue(entry.Key, out current) && PackageValue.Serialize(current) == entry.Value)
			{
				return false;
			}
			_data.PackageByProduct[entry.Key] = package;
			return true;
		}

		/// Applies a pulled name pair unless the same pair is already known.
		private bool ApplyName(MemoryEntry entry)
		{
			int split = entry.Key.IndexOf(KeySeparator);
			Guid productID;
			// Needs a valid "N" supplier, a non-empty name after the first ':' and a GUID value.
			// The name part is used as sent, without NameKey.Of.
			if (split <= 0 || split == entry.Key.Length - 1 || !IsGuidN(entry.Key.Substring(0, split)) || !Guid.TryParse(entry.Value, out productID))
			{
				return false;
			}
			string supplier = entry.Key.Substring(0, split);
			string name = entry.Key.Substring(split + 1);
			Guid? current = _names.Get(supplier, name);
			if (current.HasValue && current.GetValueOrDefault() == productID)
			{
				return false;
			}
			// Adopt, not Remember - keeping its delta identity out of the
			// way of the local dirty set the caller still needs to check
			_names.Adopt(supplier, name, productID);
			return true;
		}

		private static void AddGuidEntry(List<MemoryEntry> entries, string kind, string key, string rawValue)
		{
			Guid value;
			if (key.Length > 0 && Guid.TryParse(rawValue, out value))
			{
				entries.Add(new MemoryEntry(kind, key, value.ToString("D")));
			}
		}

		private static bool TryGuidValue(IDictionary<string, string> values, string key, out string value)
		{
			value = null;
			string raw;
			Guid parsed;
			// A stored value that is no longer a GUID is reported as missing.
			if (!values.TryGetValue(key, out raw) || !Guid.TryParse(raw, out parsed))
			{
				return false;
			}
			value = parsed.ToString("D");
			return true;
		}

		private static bool IsGuidN(string text)
		{
			Guid guid;
			// The length check rejects other GUID spellings early; TryParseExact with "N" then
			// requires 32 hex digits and no separators.
			return text.Length == 32 && Guid.TryParseExact(text, "N", out guid);
		}
	}
}
