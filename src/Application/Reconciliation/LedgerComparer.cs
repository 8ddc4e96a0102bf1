namespace InvoiceAI.Application.Reconciliation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The surviving part of the document, computed at a checkpoint: which lines
    /// still have a matching invoice item and which do not.
    /// </summary>
    public static class LedgerComparer
    {
        /// <summary>
        /// An item re-created for the same name carries a new identity, so the
        /// current item of a line is looked up by identity first and by name and
        /// supplier code only when identity finds nothing.
        /// </summary>
        public static DocumentCheck Compare(LedgerEntry entry, DocumentSnapshot snapshot)
        {
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }

            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            // A deleted document is reported before any line is looked at, so its check carries no
            // counts and no line numbers.
            if (snapshot.IsDeleted)
            {
                return DocumentCheck.Deleted;
            }

            Dictionary<Guid, SnapshotItem> byId = new Dictionary<Guid, SnapshotItem>();
            foreach (SnapshotItem item in snapshot.Items)
            {
                // When the snapshot holds the same item id twice, the first item wins and the
                // later one is neither paired by identity nor offered as spare.
                if (!byId.ContainsKey(item.ItemId))
                {
                    byId.Add(item.ItemId, item);
                }
            }

            HashSet<Guid> known = new HashSet<Guid>(entry.Lines.Select(line => line.ItemId));
            // Only items whose id no recorded line carries can stand in for a re-created item, so
            // an item still held by identity is never claimed twice.
            List<SnapshotItem> spare = snapshot.Items.Where(item => !known.Contains(item.ItemId)).ToList();

            // Lines are taken in ascending number, so when several lines share a name and code,
            // the lowest-numbered line claims the first spare item.
            List<LedgerLine> lines = entry.Lines.OrderBy(line => line.No).ToList();
            Dictionary<LedgerLine, SnapshotItem> paired = new Dictionary<LedgerLine, SnapshotItem>();
            foreach (LedgerLine line in lines)
            {
                if (byId.TryGetValue(line.ItemId, out SnapshotItem byIdentity))
                {
                    paired.Add(line, byIdentity);
                }
            }

            // Two passes keep the same-product case ahead of the re-created case.
            foreach (bool sameProduct in new[] { true, false })
            {
                // Lines paired in the first pass are skipped in the second, so an item under the
                // same product wins over one under another product.
                foreach (LedgerLine line in lines.Where(line => !paired.ContainsKey(line)).ToList())
                {
                    SnapshotItem recreated = TakeRecreated(line, spare, sameProduct);
                    if (recreated != null)
                    {
                        paired.Add(line, recreated);
                    }
                }
            }

            int matched = 0;
            List<LineChange> changes = new List<LineChange>();
            List<int> unmatched = new List<int>();
            foreach (LedgerLine line in lines)
            {
                if (!paired.TryGetValue(line, out SnapshotItem current))
                {
                    unmatched.Add(line.No);
                    continue;
                }

                matched++;
                if (current.ProductId != line.ProductId)
                {
                    changes.Add(new LineChange(line.No, current.ProductId));
                }
            }

            // Unmatched numbers come out ascending because lines were walked in number order.
            return new DocumentCheck(ReconciliationState.Checked, matched, changes, unmatched);
        }

        /// <summary>Gets the supplier code in the shape the matching key uses.</summary>
        internal static string CodeKey(string supplierCode)
        {
            // A null code counts as empty; " ab1 " becomes "AB1".
            return (supplierCode ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Takes the first spare item that carries name and code of the line,
        /// restricted to the product of the line when <paramref name="sameProduct"/> is set.
        /// </summary>
        private static SnapshotItem TakeRecreated(LedgerLine line, List<SnapshotItem> spare, bool sameProduct)
        {
            string key = Key(line.NameKey ?? string.Empty, line.SupplierCode);
            // A line recorded under its number alone has neither name key nor code, so it can only
            // pair by identity and otherwise stays unmatched.
            if (key == null)
            {
                return null;
            }

            SnapshotItem found = spare.FirstOrDefault(item =>
                (!sameProduct || item.ProductId == line.ProductId)
                && Key(Matching.NameKey.Of(item.PrintedName), item.SupplierCode) == key);
            if (found != null)
            {
                // Removing the item keeps one spare item from pairing with two lines.
                spare.Remove(found);
            }

            return found;
        }

        private static string Key(string nameKey, string supplierCode)
        {
            string code = CodeKey(supplierCode);
            // Blank name and blank code give no key, so blank lines never pair with blank items.
            if (nameKey.Length == 0 && code.Length == 0)
            {
                return null;
            }

            // The unit separator keeps name "AB" with code "C" apart from name "A" with code "BC".
            return nameKey + "\u001F" + code;
        }
    }
}
