/*
 * Keeps a per-company queue of invoice files awaiting recognition: one active item plus a
 * first-in-first-out list of pending items, all guarded by one lock and written to disk after each
 * change. Every public member calls SyncUnsafe, which loads the file into memory at most once, and
 * each change ends with SaveUnsafe. SaveUnsafe writes JSON encrypted with DPAPI at machine scope
 * and swaps it in through a temporary file. The usual order is Enqueue, TryStartNextItem, the
 * Record methods for the active item, then CompleteActive or DeferActive. TryBeginPrefetch and
 * CompletePrefetch let a pending item be recognised ahead of time. Callers receive copies, so
 * setting fields on a returned item does not change the queued one.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using InvoiceAI.Domain;

namespace InvoiceAI.Application.Importing
{
    /// <summary>
    /// One queued file with its recognition state and timestamps; it is also the unit written to
    /// the queue file.
    /// </summary>
    public sealed class InvoiceQueueItem
    {
        public string Path { get; set; }
        public InvoiceQueueItemStatus Status { get; set; }
        public ParsedInvoice Invoice { get; set; }
        public string Error { get; set; }

        public Guid? HistoryEntryId { get; set; }
        public DateTimeOffset QueuedAtUtc { get; set; }
        public DateTimeOffset? RecognitionStartedAtUtc { get; set; }
        public DateTimeOffset? RecognitionCompletedAtUtc { get; set; }

        /// <summary>
        /// A null Path yields an empty file name instead of throwing.
        /// </summary>
        public string FileName => System.IO.Path.GetFileName(Path ?? string.Empty);

        /// <summary>
        /// Shallow copy: the ParsedInvoice reference is shared with the original, while the other
        /// fields are values or strings.
        /// </summary>
        internal InvoiceQueueItem Copy()
        {
            return new InvoiceQueueItem
            {
                Path = Path,
                Status = Status,
                Invoice = Invoice,
                Error = Error,
                HistoryEntryId = HistoryEntryId,
                QueuedAtUtc = QueuedAtUtc,
                RecognitionStartedAtUtc = RecognitionStartedAtUtc,
                RecognitionCompletedAtUtc = RecognitionCompletedAtUtc
            };
        }
    }

    public sealed class InvoiceImportQueue
    {
        private const string FileName = "invoice-import-queue.dat";
        /// <summary>
        /// Passed as optional entropy to both Protect and Unprotect, so the file decrypts only with
        /// these same bytes on the same machine.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("InvoiceAI.ImportQueue.v2");
        private readonly string _path;
        private readonly object _gate = new object();
        private readonly Queue<InvoiceQueueItem> _pending = new Queue<InvoiceQueueItem>();
        /// <summary>
        /// The item currently being worked on; Enqueue, DeferActive and AddRestored keep its path
        /// out of _pending.
        /// </summary>
        private InvoiceQueueItem _active;
        /// <summary>
        /// Set after a successful load or save. While false and the file exists, SaveUnsafe refuses
        /// to write, so unread content is never overwritten.
        /// </summary>
        private bool _synced;
        /// <summary>
        /// Limits the read-failure warning to one log entry per queue instance.
        /// </summary>
        private bool _readFailureReported;

        /// <summary>The queue file of the active company.</summary>
        internal static string ResolvePath(string companyId, string primaryCompanyId)
        {
            return InvoiceAI.Infrastructure.Storage.PluginStoragePath.ResolveCompanyScoped(FileName, companyId, primaryCompanyId);
        }

        internal InvoiceImportQueue(string path)
        {
            _path = path ?? throw new ArgumentNullException("path");
        }

        /// <summary>
        /// Counts pending items only; the active item is not included.
        /// </summary>
        public int Count
        {
            get
            {
                lock (_gate)
                {
                    SyncUnsafe();
                    return _pending.Count;
                }
            }
        }

        public bool HasActive
        {
            get
            {
                lock (_gate)
                {
                    SyncUnsafe();
                    return _active != null;
                }
            }
        }

        public string ActivePath
        {
            get
            {
                lock (_gate)
                {
                    SyncUnsafe();
                    return _active?.Path;
                }
            }
        }

        public InvoiceQueueItem Active
        {
            get
            {
                lock (_gate)
                {
                    SyncUnsafe();
                    return _active?.Copy();
                }
            }
        }

        public IReadOnlyList<string> Pending
        {
            get
            {
                lock (_gate)
                {
                    SyncUnsafe();
                    return _pending.Select(item => item.Path).ToList();
                }
            }
        }

        public IReadOnlyList<InvoiceQueueItem> Items
        {
            get
            {
                lock (_gate)
                {
                    SyncUnsafe();
                    return _pending.Select(item => item.Copy()).ToList();
                }
            }
        }

        /// <summary>
        /// Compares paths ordinally and ignoring case, against the active item as well as every
        /// pending one.
        /// </summary>
        public bool Contains(string path)
        {
            lock (_gate)
            {
                SyncUnsafe();
                return string.Equals(_active?.Path, path, StringComparison.OrdinalIgnoreCase)
                       || _pending.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Each path becomes a fresh item stamped with the current UTC time; a null sequence adds
        /// nothing but still saves.
        /// </summary>
        public void Enqueue(IEnumerable<string> paths)
        {
            Enqueue((paths ?? Enumerable.Empty<string>()).Select(path => new InvoiceQueueItem
            {
                Path = path,
                QueuedAtUtc = DateTimeOffset.UtcNow
            }));
        }

        public void Enqueue(IEnumerable<InvoiceQueueItem> items)
        {
            lock (_gate)
            {
                SyncUnsafe();
                // Case-insensitive. An invoice that already waits, or is being read, must not be recognised twice.
                var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(_active?.Path)) known.Add(_active.Path);
                foreach (var item in _pending) known.Add(item.Path);

                foreach (var item in items ?? Enumerable.Empty<InvoiceQueueItem>())
                {
                    // known.Add returns false both for paths already queued and for repeats within
                    // the same batch, so only the first occurrence is kept; files that do not
                    // exist are skipped.
                    if (item == null || string.IsNullOrWhiteSpace(item.Path) || !File.Exists(item.Path) || !known.Add(item.Path))
                        continue;

                    // A resubmitted item starts fresh: any earlier result, error or timing is
                    // cleared, and only a supplied QueuedAtUtc is kept.
                    item.Status = InvoiceQueueItemStatus.Waiting;
                    item.Invoice = null;
                    item.Error = null;
                    item.RecognitionStartedAtUtc = null;
                    item.RecognitionCompletedAtUtc = null;
                    if (item.QueuedAtUtc == default(DateTimeOffset)) item.QueuedAtUtc = DateTimeOffset.UtcNow;
                    // A copy is stored, so the caller's instance stays separate from the queue.
                    _pending.Enqueue(item.Copy());
                }

                // Saves even when every item was skipped.
                SaveUnsafe();
            }
        }

        public bool TryStartNext(out string path)
        {
            var started = TryStartNextItem(out var item);
            path = item?.Path;
            return started;
        }

        /// <summary>
        /// Starts the head of the pending queue only when nothing is active. A head that is still
        /// being prefetched blocks any start, even when later items are waiting.
        /// </summary>
        public bool TryStartNextItem(out InvoiceQueueItem item)
        {
            lock (_gate)
            {
                SyncUnsafe();
                item = null;
                if (_active != null || _pending.Count == 0) return false;
                // An invoice that is being read in the background is not taken over.
                if (_pending.Peek().Status == InvoiceQueueItemStatus.Recognizing) return false;

                _active = _pending.Dequeue();
                // When the file has disappeared, the item is dropped and the next head is tried.
                // The lock is re-entrant, so the nested call takes it again on the same thread,
                // and each call removes one item until a file exists or the queue is empty.
                if (!File.Exists(_active.Path))
                {
                    _active = null;
                    SaveUnsafe();
                    return TryStartNextItem(out item);
                }

                SaveUnsafe();
                item = _active.Copy();
                return true;
            }
        }

        /// <summary>Begins one exact file from the queue.</summary>
        public bool TryActivate(string path, out InvoiceQueueItem item)
        {
            // Fails when an item is already active, the path is blank, or the path is not pending
            // or is being prefetched; the other items keep their order.
            lock (_gate)
            {
                SyncUnsafe();
                item = null;
                if (_active != null || string.IsNullOrWhiteSpace(path)) return false;
                var queued = _pending.ToList();
                var index = queued.FindIndex(candidate =>
                    string.Equals(candidate.Path, path, StringComparison.OrdinalIgnoreCase) &&
                    candidate.Status != InvoiceQueueItemStatus.Recognizing);
                if (index < 0) return false;
                _active = queued[index];
                queued.RemoveAt(index);
                // Queue has no remove-at, so the queue is rebuilt from the list without the chosen
                // item.
                _pending.Clear();
                foreach (var candidate in queued) _pending.Enqueue(candidate);
                SaveUnsafe();
                item = _active.Copy();
                return true;
            }
        }

        public bool TryResumeActive(out string path)
        {
            var resumed = TryResumeActiveItem(out var item);
            path = item?.Path;
            return resumed;
        }

        /// <summary>
        /// Hands back the item that is already active, such as one restored from the file by
        /// SyncUnsafe, and drops it if its file no longer exists.
        /// </summary>
        public bool TryResumeActiveItem(out InvoiceQueueItem item)
        {
            lock (_gate)
            {
                SyncUnsafe();
                item = null;
                if (_active == null) return false;
                if (!File.Exists(_active.Path))
                {
                    _active = null;
                    SaveUnsafe();
                    return false;
                }

                item = _active.Copy();
                return true;
            }
        }

        /// <summary>
        /// Like the other Record methods, this does nothing when no item is active.
        /// </summary>
        public void RecordActiveRecognition(ParsedInvoice invoice)
        {
            lock (_gate)
            {
                SyncUnsafe();
                if (_active == null) return;
                _active.Invoice = invoice;
                _active.Error = null;
                _active.Status = InvoiceQueueItemStatus.Recognized;
                _active.RecognitionCompletedAtUtc = DateTimeOffset.UtcNow;
                SaveUnsafe();
            }
        }

        public void RecordActiveFailure(string error)
        {
            lock (_gate)
            {
                SyncUnsafe();
                if (_active == null) return;
                _active.Invoice = null;
                _active.Error = error;
                _active.Status = InvoiceQueueItemStatus.Failed;
                _active.RecognitionCompletedAtUtc = DateTimeOffset.UtcNow;
                SaveUnsafe();
            }
        }

        public void RecordActiveRecognitionStarted()
        {
            lock (_gate)
            {
                SyncUnsafe();
                if (_active == null) return;
                _active.Status = InvoiceQueueItemStatus.Recognizing;
                _active.Error = null;
                _active.RecognitionStartedAtUtc = DateTimeOffset.UtcNow;
                _active.RecognitionCompletedAtUtc = null;
                SaveUnsafe();
            }
        }

        /// <summary>
        /// Takes the first Waiting item anywhere in the pending queue, not necessarily the head.
        /// Items already Recognized, Failed or Recognizing are passed over. The stored item is
        /// marked before the copy is returned.
        /// </summary>
        public bool TryBeginPrefetch(out InvoiceQueueItem item)
        {
            lock (_gate)
            {
                SyncUnsafe();
                item = _pending.FirstOrDefault(candidate => candidate.Status == InvoiceQueueItemStatus.Waiting);
                if (item == null) return false;
                item.Status = InvoiceQueueItemStatus.Recognizing;
                item.Error = null;
                item.RecognitionStartedAtUtc = DateTimeOffset.UtcNow;
                item.RecognitionCompletedAtUtc = null;
                SaveUnsafe();
                item = item.Copy();
                return true;
            }
        }

        /// <summary>
        /// Matches the path ignoring case; if the item has left the pending queue, for example
        /// through ClearPending or PruneExpired, the result is dropped. A null invoice marks the
        /// item Failed, whatever the error text.
        /// </summary>
        public void CompletePrefetch(string path, ParsedInvoice invoice, string error)
        {
            lock (_gate)
            {
                SyncUnsafe();
                var item = _pending.FirstOrDefault(candidate => string.Equals(candidate.Path, path, StringComparison.OrdinalIgnoreCase));
                if (item == null) return;
                item.Invoice = invoice;
                item.Error = error;
                item.Status = invoice != null
                    ? InvoiceQueueItemStatus.Recognized
                    : InvoiceQueueItemStatus.Failed;
                item.RecognitionCompletedAtUtc = DateTimeOffset.UtcNow;
                SaveUnsafe();
            }
        }

        /// <summary>
        /// Drops the active item without putting it back in the queue.
        /// </summary>
        public void CompleteActive()
        {
            lock (_gate)
            {
                SyncUnsafe();
                if (_active == null) return;
                _active = null;
                SaveUnsafe();
            }
        }

        /// <summary>Puts the active file back at the end of the queue, with the recognised result when one is given.</summary>
        public void DeferActive(ParsedInvoice invoice = null)
        {
            lock (_gate)
            {
                SyncUnsafe();
                if (_active == null) return;
                var current = _active;
                _active = null;
                // Without an invoice the item keeps its previous status, result and error; an
                // interrupted read goes back to Waiting so the queue can start it again.
                if (invoice != null)
                {
                    current.Invoice = invoice;
                    current.Error = null;
                    current.Status = InvoiceQueueItemStatus.Recognized;
                }
                else if (current.Status == InvoiceQueueItemStatus.Recognizing) current.Status = InvoiceQueueItemStatus.Waiting;
                // The item is re-queued only if its file still exists and the path is not already
                // pending; otherwise it is dropped.
                if (File.Exists(current.Path) && !_pending.Any(item => string.Equals(item.Path, current.Path, StringComparison.OrdinalIgnoreCase)))
                    _pending.Enqueue(current);
                SaveUnsafe();
            }
        }

        /// <summary>
        /// Empties the pending queue only; an active item is left as it is.
        /// </summary>
        public void ClearPending()
        {
            lock (_gate)
            {
                SyncUnsafe();
                _pending.Clear();
                SaveUnsafe();
            }
        }

        /// <summary>
        /// With maxAge of seven days, an item queued ten days ago is removed and one queued two
        /// days ago is kept, so the method returns 1. A zero or negative maxAge removes nothing,
        /// the active item is never pruned, and kept items stay in order.
        /// </summary>
        public int PruneExpired(TimeSpan maxAge)
        {
            lock (_gate)
            {
                SyncUnsafe();
                if (maxAge <= TimeSpan.Zero) return 0;
                var cutoff = DateTimeOffset.UtcNow - maxAge;
                var kept = _pending.Where(item => item.QueuedAtUtc >= cutoff).ToList();
                var removed = _pending.Count - kept.Count;
                if (removed <= 0) return 0;
                _pending.Clear();
                foreach (var item in kept) _pending.Enqueue(item);
                SaveUnsafe();
                return removed;
            }
        }

        public DateTimeOffset? OldestPendingQueuedAtUtc
        {
            get
            {
                lock (_gate)
                {
                    SyncUnsafe();
                    // Uses the minimum rather than the head, because Enqueue keeps a supplied
                    // QueuedAtUtc and DeferActive keeps the original one, so an older item can sit
                    // behind newer ones.
                    return _pending.Count > 0 ? _pending.Min(item => item.QueuedAtUtc) : (DateTimeOffset?)null;
                }
            }
        }

        /// <summary>
        /// After a successful load, _synced stays true and later calls do nothing. A missing file
        /// leaves memory as it is, and the first save creates the file.
        /// </summary>
        private void SyncUnsafe()
        {
            if (_synced || !File.Exists(_path)) return;
            try
            {
                var protectedBytes = File.ReadAllBytes(_path);
                var bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
                var stored = JsonConvert.DeserializeObject<StoredQueue>(Encoding.UTF8.GetString(bytes)) ?? new StoredQueue();
                _pending.Clear();
                // Active takes precedence over the path-only ActivePath; an entry whose file is
                // gone becomes null.
                _active = ExistingItemOrNull(stored.Active ?? NewWaitingItem(stored.ActivePath));
                // Full items are restored before the path-only PendingPaths entries, and
                // AddRestored drops any path already seen.
                foreach (var item in stored.Items ?? Enumerable.Empty<InvoiceQueueItem>())
                    AddRestored(item);
                foreach (var path in stored.PendingPaths ?? Enumerable.Empty<string>())
                    AddRestored(NewWaitingItem(path));
                _synced = true;
            }
            catch (CryptographicException)
            {
                PreserveUnreadableQueue();
            }
            catch (JsonException)
            {
                PreserveUnreadableQueue();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // The file may be open in another process. Do not throw it away.
                if (!_readFailureReported)
                    Diagnostics.AppLog.Warn("Queue", "could not read the queue file, it stays for the next attempt", ex);
                _readFailureReported = true;
            }
        }

        /// <summary>
        /// Drops entries whose file is gone and paths already active or pending. A restored item
        /// marked Recognizing is reset to Waiting, so it no longer blocks TryStartNextItem and
        /// TryBeginPrefetch can pick it again.
        /// </summary>
        private void AddRestored(InvoiceQueueItem item)
        {
            item = ExistingItemOrNull(item);
            if (item == null || string.Equals(item.Path, _active?.Path, StringComparison.OrdinalIgnoreCase) ||
                _pending.Any(existing => string.Equals(existing.Path, item.Path, StringComparison.OrdinalIgnoreCase)))
                return;
            if (item.Status == InvoiceQueueItemStatus.Recognizing) item.Status = InvoiceQueueItemStatus.Waiting;
            _pending.Enqueue(item);
        }

        /// <summary>
        /// A blank path gives null; otherwise the item gets the load time as its queue time.
        /// </summary>
        private static InvoiceQueueItem NewWaitingItem(string path)
        {
            return string.IsNullOrWhiteSpace(path) ? null : new InvoiceQueueItem { Path = path, Status = InvoiceQueueItemStatus.Waiting, QueuedAtUtc = DateTimeOffset.UtcNow };
        }

        private static InvoiceQueueItem ExistingItemOrNull(InvoiceQueueItem item)
        {
            return item != null && !string.IsNullOrWhiteSpace(item.Path) && File.Exists(item.Path) ? item : null;
        }

        /// <summary>
        /// Writes the whole state to a uniquely named temporary file first, then swaps it in with
        /// File.Replace, or File.Move when no file exists yet. The finally block removes the
        /// temporary file if the swap did not consume it.
        /// </summary>
        private void SaveUnsafe()
        {
            if (!_synced && File.Exists(_path))
                throw new IOException("the queue file " + _path + " has not been read, so it is not overwritten");

            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var stored = new StoredQueue
            {
                Active = _active?.Copy(),
                Items = _pending.Select(item => item.Copy()).ToList()
            };

            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(stored));
            var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine);
            var tempPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(tempPath, protectedBytes);
                if (File.Exists(_path)) File.Replace(tempPath, _path, null);
                else File.Move(tempPath, _path);
            }
            finally
            {
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }

            // Marks memory as authoritative, so a later SyncUnsafe does not reload the file over
            // in-memory changes.
            _synced = true;
        }

        private void PreserveUnreadableQueue()
        {
            // Set it aside, do not delete it; an unreadable file is kept for diagnosis.
            try
            {
                Infrastructure.Storage.UnreadableStorage.SetAside(_path, DateTime.UtcNow);
            }
            catch { }
        }

        /// <summary>
        /// JSON shape of the queue file. SaveUnsafe writes only Active and Items, while ActivePath
        /// and PendingPaths are only read. Because a stored null can replace the list defaults,
        /// SyncUnsafe guards every field with ??.
        /// </summary>
        private sealed class StoredQueue
        {
            public string ActivePath { get; set; }
            public InvoiceQueueItem Active { get; set; }
            public List<string> PendingPaths { get; set; } = new List<string>();
            public List<InvoiceQueueItem> Items { get; set; } = new List<InvoiceQueueItem>();
        }
    }
}
