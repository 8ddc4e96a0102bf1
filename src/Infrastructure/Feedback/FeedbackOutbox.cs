/*
 * Keeps a disk-backed queue of matching-feedback payloads, one encrypted file per entry, in a
 * company-scoped folder. Enqueue wraps the organization, queue time and payload in a JSON envelope
 * and encrypts it with DPAPI at machine scope. It writes the result through a temporary file, then
 * trims the oldest files to the count and size caps. Pending reads files in name order, which is
 * queue order because each name starts with zero-padded ticks. It deletes invalid or expired
 * entries and keeps files that hit I/O errors for a later pass. Every public operation holds one
 * lock per instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Application.Feedback;
using InvoiceAI.Infrastructure.Storage;
using Newtonsoft.Json;

namespace InvoiceAI.Infrastructure.Feedback
{
    public sealed class FeedbackOutbox : IFeedbackQueue
    {
        /// <summary>
        /// Caps of 200 files and 8 MiB in total, enforced after each enqueue.
        /// </summary>
        public const int MaxFiles = 200;
        public const long MaxBytes = 8L * 1024 * 1024;

        /// <summary>
        /// Entries older than this are deleted when Pending reads them, not when they are enqueued.
        /// </summary>
        public static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);

        private const string DirectoryName = "match-feedback-outbox";
        private const string Extension = ".dat";
        /// <summary>
        /// Nineteen digits hold any DateTime tick count, so zero-padded names sort in time order
        /// under an ordinal comparison.
        /// </summary>
        private const int TicksLength = 19;

        /// <summary>
        /// This entropy must match on decryption; a file protected with other entropy fails to
        /// decrypt and is dropped as invalid.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("InvoiceAI.MatchFeedbackOutbox.v1");

        private readonly string _directory;
        private readonly Func<DateTime> _utcNow;
        private readonly object _gate = new object();

        public FeedbackOutbox(string directory, Func<DateTime> utcNow = null)
        {
            _directory = directory ?? throw new ArgumentNullException(nameof(directory));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        public static string ResolveDirectory(string companyId, string primaryCompanyId)
        {
            return PluginStoragePath.CompanyScopedDirectory(DirectoryName, companyId, primaryCompanyId);
        }

        public void Enqueue(string organizationId, string payloadJson)
        {
            // Whitespace-only values are rejected as well as null or empty ones.
            if (string.IsNullOrWhiteSpace(organizationId) || string.IsNullOrWhiteSpace(payloadJson))
            {
                throw new ArgumentException("An organization and a payload are required.");
            }

            lock (_gate)
            {
                Directory.CreateDirectory(_directory);

                var queuedAt = _utcNow();
                var envelope = new Envelope
                {
                    OrganizationId = organizationId,
                    QueuedAt = queuedAt,
                    Payload = payloadJson,
                };

                // Tick count 5 gives "0000000000000000005-<guid>.dat"; the GUID keeps names
                // distinct when two entries share a tick.
                var name = queuedAt.Ticks.ToString("D" + TicksLength) + "-" + Guid.NewGuid().ToString("N") + Extension;
                var path = Path.Combine(_directory, name);

                Write(path, envelope);

                // Trimming runs after the write, so the new entry counts toward the caps and older
                // files go first.
                EnforceLimits();
            }
        }

        public IReadOnlyList<OutboxEntry> Pending()
        {
            lock (_gate)
            {
                var result = new List<OutboxEntry>();
                var unreadable = 0;
                Exception firstFailure = null;

                foreach (var path in Files())
                {
                    OutboxEntry entry;

                    try
                    {
                        entry = TryRead(path);
                    }
                    catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
                    {
                        // The entry's age is taken from its file name because the contents could
                        // not be read; an expired file is deleted, and any other file is counted
                        // and kept.
                        if (IsExpiredByName(path))
                        {
                            DeleteQuietly(path);
                        }
                        else
                        {
                            unreadable++;
                            firstFailure = firstFailure ?? error;
                        }
                        continue;
                    }

                    // Null means the file could not be decrypted or parsed, or lacked an
                    // organization or payload; such files are deleted for good.
                    if (entry == null || IsExpired(entry.QueuedAt))
                    {
                        DeleteQuietly(path);
                    }
                    else
                    {
                        result.Add(entry);
                    }
                }

                if (unreadable > 0)
                {
                    // One warning per pass carries the count and only the first error.
                    AppLog.Warn("Feedback", "could not read " + unreadable + " queued feedback file(s), they stay for the next pass", firstFailure);
                }

                return result;
            }
        }

        public int Count
        {
            get
            {
                lock (_gate)
                {
                    // Counts every .dat file, including expired or invalid ones that Pending would
                    // delete.
                    return Files().Count;
                }
            }
        }

        public void Remove(OutboxEntry entry)
        {
            lock (_gate)
            {
                // The entry's Id is its file name, so the path is rebuilt from this outbox's
                // folder.
                DeleteQuietly(Path.Combine(_directory, entry.Id));
            }
        }

        public void Purge()
        {
            lock (_gate)
            {
                foreach (var path in Files())
                {
                    DeleteQuietly(path);
                }
            }
        }

        private List<string> Files()
        {
            if (!Directory.Exists(_directory))
            {
                return new List<string>();
            }

            var found = Directory.GetFiles(_directory, "*" + Extension);
            // Ordinal order of the tick-prefixed names is oldest first, which EnforceLimits and
            // Pending rely on.
            return found.OrderBy(path => Path.GetFileName(path), StringComparer.Ordinal).ToList();
        }

        private void EnforceLimits()
        {
            var files = Files();
            // Sizes are measured once, and the running total is reduced as files are deleted.
            var sizes = files.ToDictionary(path => path, path => new FileInfo(path).Length);
            var bytes = sizes.Values.Sum();
            var index = 0;

            // The newest file is always kept, so a lone entry above 8 MiB survives. For example,
            // with 201 files under the byte cap, only the oldest is deleted.
            while (index < files.Count - 1 && (files.Count - index > MaxFiles || bytes > MaxBytes))
            {
                bytes -= sizes[files[index]];
                DeleteQuietly(files[index]);
                index++;
            }
        }

        private OutboxEntry TryRead(string path)
        {
            try
            {
                var cipher = File.ReadAllBytes(path);
                // Machine scope ties decryption to this computer rather than to one user account.
                var bytes = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.LocalMachine);
                var envelope = JsonConvert.DeserializeObject<Envelope>(Encoding.UTF8.GetString(bytes));

                if (envelope == null || string.IsNullOrWhiteSpace(envelope.OrganizationId) || string.IsNullOrWhiteSpace(envelope.Payload))
                {
                    return null;
                }

                return new OutboxEntry
                {
                    Id = Path.GetFileName(path),
                    OrganizationId = envelope.OrganizationId,
                    PayloadJson = envelope.Payload,
                    QueuedAt = envelope.QueuedAt,
                };
            }
            catch (Exception error) when (error is CryptographicException || error is JsonException)
            {
                return null;
            }
        }

        private bool IsExpired(DateTime queuedAt)
        {
            // An entry becomes expired only when strictly older than 14 days; a queue time in the
            // future never expires.
            return _utcNow() - queuedAt > MaxAge;
        }

        private bool IsExpiredByName(string path)
        {
            var name = Path.GetFileName(path);
            // NumberStyles.None accepts digits only, with no sign or spaces, and the range check
            // keeps the DateTime constructor from throwing; any other name counts as not expired,
            // so its file is kept.
            if (name.Length >= TicksLength && long.TryParse(name.Substring(0, TicksLength), NumberStyles.None, CultureInfo.InvariantCulture, out var ticks) && ticks <= DateTime.MaxValue.Ticks)
            {
                return IsExpired(new DateTime(ticks, DateTimeKind.Utc));
            }
            return false;
        }

        private static void Write(string path, Envelope envelope)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(envelope));
            var cipher = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine);

            // The ".tmp" ending keeps a half-written file out of the "*.dat" listing; it takes its
            // final name only once all the encrypted bytes are on disk.
            var partial = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(partial, cipher);
                File.Move(partial, path);
            }
            finally
            {
                // Removes the temporary file when the write or the move failed.
                if (File.Exists(partial))
                {
                    File.Delete(partial);
                }
            }
        }

        private static void DeleteQuietly(string path)
        {
            // Every failure is ignored; a file that cannot be deleted stays and is seen again on
            // the next pass.
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The JSON shape that is encrypted into each queued file.
        /// </summary>
        private sealed class Envelope
        {
            public string OrganizationId { get; set; }

            public DateTime QueuedAt { get; set; }

            public string Payload { get; set; }
        }
    }
}
