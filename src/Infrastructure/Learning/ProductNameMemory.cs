using System;
using System.Collections.Generic;
using System.Linq;

using InvoiceAI.Application.Matching;

namespace InvoiceAI.Infrastructure.Learning
{
	/// <summary>
	/// The printed names of each supplier's lines, in NameKey form, and the product each was
	/// matched to. Keys are the supplier in "N" form, then the name key. The store calls it under
	/// its own lock.
	///
	/// Production learning wins over history: Remember replaces any pair and clears its history
	/// flag, while Adopt (history and pulled pairs) only fills names not known yet. A history pair
	/// is kept on good faith for <see cref="GoodFaithHorizon"/> unless a save here confirms it;
	/// past <see cref="MaxNamesPerSupplier"/> names the history pairs go first, the oldest first.
	/// This prune rule runs on every add and in TrimAll.
	/// </summary>
	internal sealed class ProductNameMemory
	{
		/// <summary>About the six months the history prefill reads.</summary>
		private static readonly TimeSpan GoodFaithHorizon = TimeSpan.FromDays(183);
		private const int MaxNamesPerSupplier = 2000;
		/// <summary>The edit similarity from which a remembered name counts as the asked one.</summary>
		private const int SimilarNameScore = 85;
		private readonly Dictionary<string, Dictionary<string, NameMemoryEntry>> _bySupplier;
		private readonly Func<DateTime> _clock;

		public ProductNameMemory(Dictionary<string, Dictionary<string, NameMemoryEntry>> bySupplier, Func<DateTime> clock)
		{
			_bySupplier = bySupplier;
			_clock = clock;
		}

		public Guid? Find(Guid supplierId, string name)
		{
			return supplierId == Guid.Empty ? null : Get(supplierId.ToString("N"), NameKey.Of(name));
		}

		/// <summary>
		/// The product of the remembered name most like this one, or null when none reaches
		/// <see cref="SimilarNameScore"/>.
		/// </summary>
		public RecalledProduct FindSimilar(Guid supplierId, string name)
		{
			string key = NameKey.Of(name);
			Dictionary<string, NameMemoryEntry> names;
			if (supplierId == Guid.Empty || key.Length == 0 || !_bySupplier.TryGetValue(supplierId.ToString("N"), out names))
			{
				return null;
			}
			RecalledProduct best = null;
			foreach (KeyValuePair<string, NameMemoryEntry> pair in names)
			{
				// Lengths too far apart cannot reach the score, so the ratio is not computed.
				if (200 * Math.Min(key.Length, pair.Key.Length) < SimilarNameScore * (key.Length + pair.Key.Length))
				{
					continue;
				}
				int score = EditDistance.Ratio(key, pair.Key);
				if (score >= SimilarNameScore && (best == null || score > best.Score))
				{
					best = new RecalledProduct(pair.Value.ProductId, score);
				}
			}
			return best;
		}

		/// <summary>
		/// Production learning: the pair is stored whatever was there. Returns the name key when
		/// the name is new or now stands for another product, else null.
		/// </summary>
		public string Remember(Guid supplierId, string name, Guid productId)
		{
			string key = NameKey.Of(name);
			if (supplierId == Guid.Empty || key.Length == 0)
			{
				return null;
			}
			Dictionary<string, NameMemoryEntry> names = NamesOf(supplierId.ToString("N"));
			NameMemoryEntry entry;
			bool changed = !names.TryGetValue(key, out entry) || entry.ProductId != productId;
			names[key] = new NameMemoryEntry { ProductId = productId, SeenAtUtc = _clock(), FromHistory = false };
			Prune(names);
			return changed ? key : null;
		}

		public Guid? Get(string supplierN, string nameKey)
		{
			Dictionary<string, NameMemoryEntry> names;
			NameMemoryEntry entry;
			if (_bySupplier.TryGetValue(supplierN, out names) && names.TryGetValue(nameKey, out entry))
			{
				return entry.ProductId;
			}
			return null;
		}

		/// <summary>
		/// A history or pulled pair, flagged as history. It never replaces a pair already known.
		/// </summary>
		public void Adopt(string supplierN, string nameKey, Guid productId)
		{
			Dictionary<string, NameMemoryEntry> names = NamesOf(supplierN);
			if (names.ContainsKey(nameKey))
			{
				return;
			}
			names[nameKey] = new NameMemoryEntry { ProductId = productId, SeenAtUtc = _clock(), FromHistory = true };
			Prune(names);
		}

		public void TrimAll()
		{
			foreach (Dictionary<string, NameMemoryEntry> names in _bySupplier.Values)
			{
				Prune(names);
			}
		}

		/// <summary>Every pair, keyed "supplierN:nameKey".</summary>
		public IEnumerable<KeyValuePair<string, Guid>> All()
		{
			return _bySupplier
				.SelectMany(supplier => supplier.Value.Select(pair => new KeyValuePair<string, Guid>(supplier.Key + ":" + pair.Key, pair.Value.ProductId)))
				.ToList();
		}

		private Dictionary<string, NameMemoryEntry> NamesOf(string supplierN)
		{
			Dictionary<string, NameMemoryEntry> names;
			if (!_bySupplier.TryGetValue(supplierN, out names))
			{
				_bySupplier[supplierN] = names = new Dictionary<string, NameMemoryEntry>(StringComparer.Ordinal);
			}
			return names;
		}

		private void Prune(Dictionary<string, NameMemoryEntry> names)
		{
			DateTime horizon = _clock() - GoodFaithHorizon;
			List<string> drop = names.Where(pair => pair.Value.FromHistory && pair.Value.SeenAtUtc < horizon).Select(pair => pair.Key).ToList();
			int excess = names.Count - drop.Count - MaxNamesPerSupplier;
			if (excess > 0)
			{
				drop.AddRange(names.Where(pair => !drop.Contains(pair.Key))
					.OrderByDescending(pair => pair.Value.FromHistory)
					.ThenBy(pair => pair.Value.SeenAtUtc)
					.Take(excess)
					.Select(pair => pair.Key));
			}
			foreach (string key in drop)
			{
				names.Remove(key);
			}
		}
	}
}
