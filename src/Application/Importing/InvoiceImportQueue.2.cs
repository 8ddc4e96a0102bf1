/*
 * Persists a single invoice import queue as DPAPI-protected JSON and hands its files out one at a
 * time. At most one item is active, and the rest wait in a FIFO of pending items. A caller starts
 * or activates an item, records the recognition start and its result, then completes or defers it.
 * Prefetch can recognize waiting items ahead of time by marking them Recognizing in place. Every
 * mutation runs under _gate and rewrites the whole file through SaveUnsafe. The constructor
 * restores the saved state and drops any entry whose file no longer exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Storage;
using Newtonsoft.Json;

namespace InvoiceAI.Application.Importing
{
    public sealed class InvoiceImportQueue
    {
        private const string FileName = "invoice-import-queue.dat";
        /// <summary>
        /// Passed as additional entropy to both Protect and Unprotect, so the stored file decrypts
        /// only with this exact byte sequence.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("InvoiceAI.ImportQueue.v2");
        /// <summary>
        /// Guards _active, _pending and every file write. SaveUnsafe relies on the caller already
        /// holding it.
        /// </summary>
        private readonly object _gate = new object();
        private readonly Queue<InvoiceQueueItem> _pending = new Queue<InvoiceQueueItem>();
        private readonly string _path;
        internal static string ResolvePath(string companyId, string primaryCompanyId)
        {
            return PluginStoragePath.ResolveCompanyScoped(FileName, companyId, primaryCompanyId);
        }
        /// <summary>
        /// The item currently being processed, kept apart from _pending. Null means
        /// TryStartNextItem or TryActivate may pick a new one.
        /// </summary>
        private InvoiceQueueItem _active;

        internal InvoiceImportQueue(string path)
        {
            // Restore runs after _path is set because it reads from that file.
            _path = path ?? throw new ArgumentNullException("path");
            Restore();
        }

        public int Count { get { lock (_gate) return _pending.Count; } }
        public bool HasActive { get { lock (_gate) return _active != null; } }
        public string ActivePath { get { lock (_gate) return _active?.Path; } }
        /// <summary>
        /// Returns the result of Copy() rather than the stored instance, as Items and every Try
        /// method do.
        /// </summary>
        public InvoiceQueueItem Active { get { lock (_gate) return _active?.Copy(); } }
        public IReadOnlyList<string> Pending { get { lock (_gate) return _pending.Select(item => item.Path).ToList(); } }
        public IReadOnlyList<InvoiceQueueItem> Items { get { lock (_gate) return _pending.Select(item => item.Copy()).ToList(); } }
        /// <summary>
        /// Matches the active and pending paths case-insensitively, the same comparison Enqueue
        /// uses to reject duplicates.
        /// </summary>
        public bool Contains(string path) { lock (_gate) return string.Equals(_active?.Path, path, StringComparison.OrdinalIgnoreCase) || _pending.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase)); }

        public void Enqueue(IEnumerable<string> paths)
        {
            // Each path becomes an item stamped with the current UTC time. Validation and
            // de-duplication happen in the overload below.
            Enqueue((paths ?? Enumerable.Empty<string>()).Select(path => new InvoiceQueueItem { Path = path, QueuedAtUtc = DateTimeOffset.UtcNow }));
        }

        public void Enqueue(IEnumerable<InvoiceQueueItem> items)
        {
            lock (_gate)
            {
                // The set is seeded with the active and pending paths so an incoming path is
                // skipped if it is already queued. It is also skipped if it repeats within the
                // same batch, where seen.Add returns false.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(_active?.Path)) seen.Add(_active.Path);
                foreach (var item in _pending) seen.Add(item.Path);
                foreach (var item in items ?? Enumerable.Empty<InvoiceQueueItem>())
                {
                    // Null items, blank paths and paths whose file does not exist are dropped
                    // silently.
                    if (item == null || string.IsNullOrWhiteSpace(item.Path) || !File.Exists(item.Path) || !seen.Add(item.Path)) continue;
                    // The caller's item is reset to a fresh Waiting state, so any earlier
                    // recognition result is discarded before the item is stored.
                    item.Status = InvoiceQueueItemStatus.Waiting;
                    item.Invoice = null;
                    item.Error = null;
                    item.RecognitionStartedAtUtc = null;
                    item.RecognitionCompletedAtUtc = null;
                    // An existing QueuedAtUtc is kept, so re-queued items retain their age for
                    // PruneExpired.
                    if (item.QueuedAtUtc == default(DateTimeOffset)) item.QueuedAtUtc = DateTimeOffset.UtcNow;
                    _pending.Enqueue(item.Copy());
                }
                // Saves even when nothing was added.
                SaveUnsafe();
            }
        }

        public bool TryStartNext(out string path)
        {
            InvoiceQueueItem item;
            var started = TryStartNextItem(out item);
            path = item?.Path;
            return started;
        }

        public bool TryStartNextItem(out InvoiceQueueItem item)
        {
            lock (_gate)
            {
                item = null;
                if (_active != null || _pending.Count == 0) return false;
                // A head item that is still being prefetched blocks the queue. Later items are not
                // started out of order.
                if (_pending.Peek().Status == InvoiceQueueItemStatus.Recognizing) return false;
                _active = _pending.Dequeue();
                // A file deleted while queued is dropped. The method then recurses to try the
                // following item, so each missing file costs one save and one recursion level.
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

        public bool TryActivate(string path, out InvoiceQueueItem item)
        {
            lock (_gate)
            {
                item = null;
                // Fails while another item is active. Unlike TryStartNextItem, this can take an
                // item from any position.
                if (_active != null || string.IsNullOrWhiteSpace(path)) return false;
                var items = _pending.ToList();
                // The match is case-insensitive, and an item mid-prefetch cannot be activated.
                var index = items.FindIndex(candidate =>
                    string.Equals(candidate.Path, path, StringComparison.OrdinalIgnoreCase)
                    && candidate.Status != InvoiceQueueItemStatus.Recognizing);
                if (index < 0) return false;
                _active = items[index];
                items.RemoveAt(index);
                // The queue is rebuilt without the chosen item, so the other items keep their
                // relative order.
                _pending.Clear();
                foreach (var candidate in items) _pending.Enqueue(candidate);
                SaveUnsafe();
                item = _active.Copy();
                return true;
            }
        }

        public bool TryResumeActive(out string path)
        {
            InvoiceQueueItem item;
            var resumed = TryResumeActiveItem(out item);
            path = item?.Path;
            return resumed;
        }

        public bool TryResumeActiveItem(out InvoiceQueueItem item)
        {
            lock (_gate)
            {
                item = null;
                if (_active == null) return false;
                // An active item whose file is gone is cleared and saved, and false is returned as
                // if nothing were active.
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

        public void RecordActiveRecognition(ParsedInvoice invoice)
        {
            lock (_gate)
            {
                // Every Record method is a no-op when nothing is active.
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
                if (_active == null) return;
                _active.Status = InvoiceQueueItemStatus.Recognizing;
                _active.Error = null;
                _active.RecognitionStartedAtUtc = DateTimeOffset.UtcNow;
                // The completion time is cleared so a restart of recognition does not keep the
                // timestamp of an earlier run.
                _active.RecognitionCompletedAtUtc = null;
                SaveUnsafe();
            }
        }

        public bool TryBeginPrefetch(out InvoiceQueueItem item)
        {
            lock (_gate)
            {
                // Takes the first Waiting item in queue order and mutates it in place. Its
                // Recognizing status then stops TryStartNextItem and TryActivate from claiming it
                // until CompletePrefetch runs.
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

        public void CompletePrefetch(string path, ParsedInvoice invoice, string error)
        {
            lock (_gate)
            {
                // The item is matched by path, so a prefetch whose item was removed or pruned in
                // the meantime is ignored.
                var item = _pending.FirstOrDefault(candidate => string.Equals(candidate.Path, path, StringComparison.OrdinalIgnoreCase));
                if (item == null) return;
                item.Invoice = invoice;
                item.Error = error;
                // The status follows only whether an invoice was supplied: a null invoice marks
                // the item Failed even when error is null.
                item.Status = invoice == null
                    ? InvoiceQueueItemStatus.Failed
                    : InvoiceQueueItemStatus.Recognized;
                item.RecognitionCompletedAtUtc = DateTimeOffset.UtcNow;
                SaveUnsafe();
            }
        }

        public void CompleteActive()
        {
            lock (_gate)
            {
                if (_active == null) return;
                // Drops the active item entirely. Use DeferActive to send it back to the queue
                // instead.
                _active = null;
                SaveUnsafe();
            }
        }

        /// <summary>
        /// Moves the active item to the tail of the pending queue. A supplied invoice marks it
        /// Recognized with no error. Otherwise an interrupted Recognizing status reverts to Waiting
        /// so TryBeginPrefetch can pick it up again.
        /// </summary>
        public void DeferActive(ParsedInvoice invoice = null)
        {
            lock (_gate)
            {
                if (_active == null) return;
                var current = _active;
                _active = null;
                if (invoice != null)
                {
                    current.Invoice = invoice;
                    current.Error = null;
                    current.Status = InvoiceQueueItemStatus.Recognized;
                }
                else if (current.Status == InvoiceQueueItemStatus.Recognizing) current.Status = InvoiceQueueItemStatus.Waiting;
                // The item is not re-queued if its file is gone or the same path is already
                // pending. In either case it is simply lost.
                if (File.Exists(current.Path) && !_pending.Any(item => string.Equals(item.Path, current.Path, StringComparison.OrdinalIgnoreCase)))
                    _pending.Enqueue(current);
                SaveUnsafe();
            }
        }

        public void ClearPending()
        {
            lock (_gate)
            {
                _pending.Clear();
                SaveUnsafe();
            }
        }

        /// <summary>
        /// Removes pending items queued before UtcNow minus maxAge and returns how many went. For
        /// example, with maxAge of one hour, an item queued 61 minutes ago is removed and one
        /// queued 59 minutes ago stays. The active item is never pruned. A zero or negative maxAge
        /// removes nothing.
        /// </summary>
        public int PruneExpired(TimeSpan maxAge)
        {
            lock (_gate)
            {
                if (maxAge <= TimeSpan.Zero) return 0;
                var cutoff = DateTimeOffset.UtcNow - maxAge;
                var current = _pending.Where(item => item.QueuedAtUtc >= cutoff).ToList();
                var removed = _pending.Count - current.Count;
                // Nothing is saved when no item expired.
                if (removed <= 0) return 0;
                _pending.Clear();
                foreach (var item in current) _pending.Enqueue(item);
                SaveUnsafe();
                return removed;
            }
        }

        public DateTimeOffset? OldestPendingQueuedAtUtc
        {
            get
            {
                lock (_gate)
                    return _pending.Count == 0
                        ? null
                        : (DateTimeOffset?)_pending.Min(item => item.QueuedAtUtc);
            }
        }

        /// <summary>
        /// A missing file leaves the queue empty. A file that cannot be decrypted, parsed or read
        /// is moved aside by PreserveUnreadableQueue, and the queue starts empty.
        /// </summary>
        private void Restore()
        {
            if (!File.Exists(_path)) return;
            lock (_gate)
            {
                try
                {
                    var protectedBytes = File.ReadAllBytes(_path);
                    var plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
                    var json = Encoding.UTF8.GetString(plain);
                    var stored = JsonConvert.DeserializeObject<StoredQueue>(json) ?? new StoredQueue();
                    // Reads both the item-based shape and the older path-only shape (ActivePath
                    // and PendingPaths). Path-only entries become Waiting items. The active item
                    // keeps whatever status it was saved with.
                    _active = ExistingItemOrNull(stored.Active ?? NewWaitingItem(stored.ActivePath));
                    // Items are restored before PendingPaths, so when a path appears in both, the
                    // full item with its recognition result wins.
                    foreach (var item in stored.Items ?? Enumerable.Empty<InvoiceQueueItem>()) AddRestored(item);
                    foreach (var path in stored.PendingPaths ?? Enumerable.Empty<string>()) AddRestored(NewWaitingItem(path));
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    PreserveUnreadableQueue();
                }
                catch (JsonException)
                {
                    PreserveUnreadableQueue();
                }
                catch (IOException)
                {
                    PreserveUnreadableQueue();
                }
            }
        }

        private void AddRestored(InvoiceQueueItem item)
        {
            item = ExistingItemOrNull(item);
            // Paths that duplicate the active item or an earlier restored item are skipped.
            if (item == null || string.Equals(item.Path, _active?.Path, StringComparison.OrdinalIgnoreCase) || _pending.Any(existing => string.Equals(existing.Path, item.Path, StringComparison.OrdinalIgnoreCase))) return;
            // A Recognizing status saved before shutdown is reset to Waiting. Left as it was, such
            // an item at the head would make TryStartNextItem refuse forever.
            if (item.Status == InvoiceQueueItemStatus.Recognizing) item.Status = InvoiceQueueItemStatus.Waiting;
            _pending.Enqueue(item);
        }

        private static InvoiceQueueItem NewWaitingItem(string path)
        {
            return string.IsNullOrWhiteSpace(path) ? null : new InvoiceQueueItem { Path = path, Status = InvoiceQueueItemStatus.Waiting };
        }

        private static InvoiceQueueItem ExistingItemOrNull(InvoiceQueueItem item)
        {
            return item != null && !string.IsNullOrWhiteSpace(item.Path) && File.Exists(item.Path) ? item : null;
        }

        private void SaveUnsafe()
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Only Active and Items are written, so a file restored from the path-only shape is
            // rewritten in the newer shape on the first save.
            var stored = new StoredQueue { Active = _active?.Copy(), Items = _pending.Select(item => item.Copy()).ToList() };
            var json = JsonConvert.SerializeObject(stored);
            var protectedBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.LocalMachine);
            // Writes to a uniquely named temporary file, then swaps it in with File.Replace, or
            // File.Move when no file exists yet. An interrupted write therefore leaves the
            // previous queue file in place.
            var temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporaryPath, protectedBytes);
                if (File.Exists(_path)) File.Replace(temporaryPath, _path, null);
                else File.Move(temporaryPath, _path);
            }
            finally
            {
                // Removes the temporary file if the write or swap threw before it was moved.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }

        /// <summary>
        /// Serialized shape of the queue file. ActivePath and PendingPaths are only read, for files
        /// that use the path-only shape.
        /// </summary>
        private sealed class StoredQueue
        {
            public string ActivePath { get; set; }
            public InvoiceQueueItem Active { get; set; }
            public List<string> PendingPaths { get; set; } = new List<string>();
            public List<InvoiceQueueItem> Items { get; set; } = new List<InvoiceQueueItem>();
        }

        private void PreserveUnreadableQueue()
        {
            try
            {
                // The file is renamed with a UTC timestamp suffix so the next save does not
                // overwrite it. Any failure to rename is swallowed, and the next save will then
                // replace the file.
                File.Move(_path, _path + ".unreadable-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            }
            catch
            {
            }
        }
    }
}
