using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using InvoiceAI.Application.AliasDictionary;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Infrastructure.Storage;
using Newtonsoft.Json;

namespace InvoiceAI.Infrastructure.AliasDictionary
{
    // Holds the working copy of the shared mapping, for the whole process.
    //
    // The copy is one file in the plugin's own folder. `TargetFor` answers from
    // memory and never waits on the network. The copy is refreshed when the
    // server announces a version other than the one held (`ObserveAsync`).
    //
    // The copy keeps up to 50 000 entries: for each, the supplier, the wording,
    // the recorded name and whether that entry is ready. It is stored as
    // compressed JSON.
    //
    // If the server is out of reach the copy stays as it is and the lookup keeps
    // answering, until the server has been silent for more than a week; after
    // that the back office stops looking the wording up in the shared place.
    public sealed class AliasDictionaryHub : IAliasSource
    {
        // How long the announced mode holds without another word from the
        // server.
        public static readonly TimeSpan ModeLifetime = TimeSpan.FromDays(7);

        // How long to wait before fetching again after a failed fetch.
        public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(10);

        // How often the time of the last announcement is saved when nothing
        // else changed, so the lifetime counts across a restart.
        public static readonly TimeSpan SaveAnnouncementEvery = TimeSpan.FromDays(1);

        /// <summary>
        /// The cap applies both when a stored file is read and when a page from the server is
        /// applied. Past it, the first 50 000 entries are kept in the order given and the rest are
        /// dropped.
        /// </summary>
        public const int MaxEntries = 50000;

        /// <summary>
        /// The shared instance resolves this name through PluginStoragePath once, on first use.
        /// </summary>
        private const string FileName = "alias-dictionary.dat";
        /// <summary>
        /// A stored row carries this fourth field only for a ready entry. A three-field row, or a
        /// fourth field with any other text, reads back as not ready.
        /// </summary>
        private const string ReadyMarker = "ready";

        /// <summary>
        /// Lazy runs the factory once even if several threads touch Shared first, so the process
        /// holds one copy and one file path.
        /// </summary>
        private static readonly Lazy<AliasDictionaryHub> SharedInstance =
            new Lazy<AliasDictionaryHub>(() =>
                new AliasDictionaryHub(PluginStoragePath.Resolve(FileName)));

        private readonly string _path;
        /// <summary>
        /// Every lifetime, hold and save-interval comparison reads this clock, so a test can move
        /// time without waiting.
        /// </summary>
        private readonly Func<DateTime> _utcNow;
        /// <summary>
        /// Every read or change of _state, and every Save and Forget, happens under this lock.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>
        /// This is null until first use; Loaded then reads the file.
        /// </summary>
        private State _state;
        /// <summary>
        /// This is 1 while a fetch runs and 0 otherwise. It is only swapped through Interlocked.
        /// </summary>
        private int _fetching;
        /// <summary>
        /// No fetch starts before this time. MinValue means there is no wait.
        /// </summary>
        private DateTime _holdUntil = DateTime.MinValue;
        /// <summary>
        /// MinValue makes the next announcement save whatever else happened.
        /// </summary>
        private DateTime _savedAnnouncementAt = DateTime.MinValue;

        // The working copy exists once per process.
        public static AliasDictionaryHub Shared
        {
            get { return SharedInstance.Value; }
        }

        public AliasDictionaryHub(string path, Func<DateTime> utcNow = null)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        // The mode this machine is using for matching, as far as it can be sure
        // of it right now. A machine that has not heard from the server within
        // `ModeLifetime` answers Off.
        public AliasMode Mode
        {
            get
            {
                lock (_gate)
                {
                    // The first caller of any member pays the disk read, inside the lock.
                    return StateMode(Loaded());
                }
            }
        }

        // The version of the working copy, or nothing when the current mode
        // does not look the shared place up.
        public int? Version
        {
            get
            {
                lock (_gate)
                {
                    var state = Loaded();
                    // This is null even when the copy has a version, if the mode is off or the
                    // server has been silent past ModeLifetime.
                    return AliasModes.LooksUp(StateMode(state)) ? state.Snapshot.Version : null;
                }
            }
        }

        // How many entries the working copy holds.
        public int Count
        {
            get
            {
                lock (_gate)
                {
                    // This counts the copy even when the mode reads Off; it does not go through
                    // StateMode.
                    return Loaded().Snapshot.Count;
                }
            }
        }

        /// <summary>
        /// Returns null when the mode is off or has lapsed. Otherwise it returns whatever the
        /// snapshot answers, which may itself be null.
        /// </summary>
        public AliasTarget TargetFor(string supplierKey, string aliasKey)
        {
            lock (_gate)
            {
                var state = Loaded();
                return AliasModes.LooksUp(StateMode(state))
                    ? state.Snapshot.TargetFor(supplierKey, aliasKey)
                    : null;
            }
        }

        // Reads what the server announces and refreshes the working copy if it
        // is behind. A failed fetch is logged, not raised.
        public async Task ObserveAsync(AliasAnnouncement announcement, Func<IAliasDictionaryTransport> transport)
        {
            // A missing announcement is treated as Off, which removes the copy and its file.
            announcement = announcement ?? AliasAnnouncement.Off;

            int? version;
            lock (_gate)
            {
                var state = Loaded();

                // An announcement whose mode does not look up removes the copy.
                if (!AliasModes.LooksUp(announcement.Mode))
                {
                    Forget();
                    return;
                }

                // A version change alone is not counted here; a fetch that follows saves it.
                var changed = state.Mode != announcement.Mode ||
                              (!announcement.Version.HasValue && state.Snapshot.Version.HasValue);
                state.Mode = announcement.Mode;
                // Every announcement that looks up renews the lifetime, even when no fetch
                // follows.
                state.AnnouncedAt = _utcNow();
                if (!announcement.Version.HasValue)
                {
                    state.Snapshot = AliasDictionarySnapshot.Empty;
                }
                // When nothing changed, this saves at most once per SaveAnnouncementEvery.
                // Announcements every 5 minutes still write the file about once a day, so the
                // stored time lags by a day at most.
                if (changed || _utcNow() - _savedAnnouncementAt > SaveAnnouncementEvery)
                {
                    Save(state);
                }

                // No fetch happens when no version is named, when the held version matches, or
                // while a failure hold lasts.
                if (!announcement.Version.HasValue ||
                    announcement.Version == state.Snapshot.Version ||
                    _utcNow() < _holdUntil)
                {
                    return;
                }
                // The held version is read under the lock and handed to the fetch, which runs
                // without the lock.
                version = state.Snapshot.Version;
            }

            // One refresh at a time for the whole process; the others keep
            // whatever copy they have.
            if (Interlocked.Exchange(ref _fetching, 1) == 1)
            {
                return;
            }
            try
            {
                // A missing factory, or one that returns null, fetches nothing and sets no hold.
                var source = transport != null ? transport() : null;
                if (source == null)
                {
                    return;
                }
                // The lock is not held across the await, so lookups keep answering while the
                // network is slow.
                var page = await source.FetchAsync(version).ConfigureAwait(false);
                Apply(page);
            }
            catch (Exception exception)
            {
                // A thrown failure also sets the hold, so attempts come at most once per
                // RetryAfterFailure.
                Hold();
                AppLog.Warn("AliasDictionary", "could not fetch the shared dictionary", exception);
            }
            finally
            {
                // This is reset in finally, so a failed fetch does not block every later one.
                Interlocked.Exchange(ref _fetching, 0);
            }
        }

        private void Apply(AliasDictionaryPage page)
        {
            lock (_gate)
            {
                if (!page.Succeeded)
                {
                    // The copy stays as it is, and the next fetch waits out
                    // RetryAfterFailure.
                    Hold();
                    AppLog.Warn("AliasDictionary", "the server did not hand out the dictionary: " + page.Error);
                    return;
                }

                // A page whose mode does not look up takes the copy away.
                if (!AliasModes.LooksUp(page.Mode))
                {
                    Forget();
                    return;
                }

                var state = Loaded();
                // A successful page renews the lifetime just as an announcement does.
                state.Mode = page.Mode;
                state.AnnouncedAt = _utcNow();

                // An unchanged page keeps the entries, but the mode and time are still saved
                // below.
                if (!page.Unchanged)
                {
                    var entries = page.Entries.Take(MaxEntries).ToList();
                    state.Snapshot = new AliasDictionarySnapshot(page.Version, entries);
                    // This warns both when the server reports it cut the list and when the
                    // plugin's cap did.
                    if (page.Truncated || page.Entries.Count > MaxEntries)
                    {
                        AppLog.Warn(
                            "AliasDictionary",
                            "the dictionary is larger than what the server or the plugin keeps: " +
                            entries.Count + " entries kept");
                    }
                }
                Save(state);
            }
        }

        private void Hold()
        {
            // A failure at 12:00 allows the next fetch from 12:10.
            _holdUntil = _utcNow() + RetryAfterFailure;
        }

        private State Loaded()
        {
            // The file is read at most once per instance; after that, Forget and Apply replace the
            // state in memory.
            return _state ?? (_state = Load());
        }

        // What the working copy may be used for right now: nothing once the
        // server has been silent for longer than `ModeLifetime`.
        private AliasMode StateMode(State state)
        {
            // The comparison is strictly greater, so exactly 7 days of silence still holds and 7
            // days plus a second reads Off.
            if (!AliasModes.LooksUp(state.Mode) ||
                _utcNow() - state.AnnouncedAt > ModeLifetime)
            {
                return AliasMode.Off;
            }
            return state.Mode;
        }

        // Removes the copy and remembers that there is no dictionary to hold.
        private void Forget()
        {
            // A fresh state has AnnouncedAt at MinValue, which StateMode always reads as Off.
            _state = new State();
            // This makes the next announcement write the file again.
            _savedAnnouncementAt = DateTime.MinValue;
            try
            {
                if (File.Exists(_path))
                {
                    File.Delete(_path);
                }
            }
            catch (Exception exception)
            {
                AppLog.Warn("AliasDictionary", "could not remove the stored dictionary", exception);
            }
        }

        /// <summary>
        /// Never throws: a missing, unreadable or malformed file gives an empty state, and the
        /// failure is logged.
        /// </summary>
        private State Load()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return new State();
                }

                using (var raw = File.OpenRead(_path))
                using (var gzip = new GZipStream(raw, CompressionMode.Decompress))
                using (var reader = new StreamReader(gzip, Encoding.UTF8))
                {
                    var stored = JsonConvert.DeserializeObject<StoredState>(reader.ReadToEnd());
                    if (stored == null || stored.Entries == null)
                    {
                        return new State();
                    }

                    // Rows that are null or of the wrong length are skipped before the cap, so
                    // they do not use up places.
                    var entries = stored.Entries
                        .Where(row => row != null && (row.Length == 3 || row.Length == 4))
                        .Take(MaxEntries)
                        .Select(row => new AliasEntry(row[0], row[1], row[2], row.Length == 4 && row[3] == ReadyMarker));

                    // The stored time is marked as UTC without being converted.
                    return new State
                    {
                        Mode = AliasModes.Parse(stored.Mode),
                        AnnouncedAt = DateTime.SpecifyKind(stored.AnnouncedAt, DateTimeKind.Utc),
                        Snapshot = new AliasDictionarySnapshot(stored.Version, entries)
                    };
                }
            }
            catch (Exception exception)
            {
                AppLog.Warn("AliasDictionary", "the stored dictionary could not be read, starting without it", exception);
                return new State();
            }
        }

        // What the copy was used for, and since when the server has last been
        // heard. Stored next to the copy, which is what makes the lifetime
        // count across a restart.
        private sealed class State
        {
            public AliasMode Mode { get; set; }
            public DateTime AnnouncedAt { get; set; } = DateTime.MinValue;
            public AliasDictionarySnapshot Snapshot { get; set; } = AliasDictionarySnapshot.Empty;
        }

        // Saves to a temporary file first and moves it over the old one at the
        // end: the move is the whole change, so a reader never sees half a
        // file. One shared temporary name would let two saves overwrite each
        // other's file half way through, so each save gets its own; a file that
        // is left behind by a failed save is removed as well.
        private void Save(State state)
        {
            // This is set before the write, so even a failed save postpones the next save of an
            // unchanged state.
            _savedAnnouncementAt = _utcNow();
            // A new name for each save keeps two saves from writing into the same temporary file.
            var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var folder = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                var stored = new StoredState
                {
                    Mode = AliasModes.WireName(state.Mode),
                    AnnouncedAt = state.AnnouncedAt,
                    Version = state.Snapshot.Version,
                    Entries = state.Snapshot.Entries().Select(StoredRow).ToList()
                };

                using (var raw = File.Create(temporary))
                using (var gzip = new GZipStream(raw, CompressionMode.Compress))
                using (var writer = new StreamWriter(gzip, new UTF8Encoding(false)))
                {
                    // The file is written without a byte order mark; Load reads it with UTF-8.
                    writer.Write(JsonConvert.SerializeObject(stored));
                }

                // File.Replace needs an existing target, so the first save moves the file instead.
                if (File.Exists(_path))
                {
                    // A null backup name keeps no copy of the old file.
                    File.Replace(temporary, _path, null);
                }
                else
                {
                    File.Move(temporary, _path);
                }
            }
            catch (Exception exception)
            {
                AppLog.Warn("AliasDictionary", "could not store the dictionary", exception);
            }
            finally
            {
                try
                {
                    if (File.Exists(temporary))
                    {
                        File.Delete(temporary);
                    }
                }
                catch (Exception)
                {
                    // The file is gone or cannot be removed; the next save uses
                    // a new name either way.
                }
            }
        }

        /// <summary>
        /// This is the reverse of the row rule in Load: the ready marker is written only for a
        /// ready entry.
        /// </summary>
        private static string[] StoredRow(AliasEntry entry)
        {
            return entry.Ready
                ? new[] { entry.SupplierKey, entry.AliasKey, entry.TargetName, ReadyMarker }
                : new[] { entry.SupplierKey, entry.AliasKey, entry.TargetName };
        }

        private sealed class StoredState
        {
            /// <summary>
            /// These names are the file format. A renamed property reads old files as empty, and
            /// the copy starts over.
            /// </summary>
            [JsonProperty("mode")]
            public string Mode { get; set; }

            [JsonProperty("announcedAt")]
            public DateTime AnnouncedAt { get; set; }

            [JsonProperty("version")]
            public int? Version { get; set; }

            [JsonProperty("entries")]
            public System.Collections.Generic.List<string[]> Entries { get; set; }
        }
    }
}
