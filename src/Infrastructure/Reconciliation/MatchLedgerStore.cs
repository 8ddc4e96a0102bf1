using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Application.Reconciliation;
using InvoiceAI.Infrastructure.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace InvoiceAI.Infrastructure.Reconciliation
{
    // One encrypted envelope per import that resolved products and was not
    // confirmed yet, kept on disk so it survives a restart of the plugin.
    public sealed class MatchLedgerStore : IReconciliationLedger
    {
        /// <summary>
        /// Non-primary companies use "match-ledger.&lt;company&gt;", with invalid file-name
        /// characters replaced by "_".
        /// </summary>
        private const string DirectoryName = "match-ledger";
        private const string Extension = ".dat";

        // A local encryption label, explicitly not a security boundary against
        // someone who controls the machine.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("InvoiceAI.MatchLedger.v1");

        private readonly string _directory;

        // One lock per store. Every read-modify-write and every removal holds it,
        // so a caller can never drop an entry another caller replaced a moment
        // earlier.
        private readonly object _gate = new object();

        public MatchLedgerStore(string directory)
        {
            _directory = directory ?? throw new ArgumentNullException(nameof(directory));
        }

        /// <summary>
        /// Returns the preferred location only. Nothing is looked up in other candidate folders.
        /// </summary>
        public static string ResolveDirectory(string companyId, string primaryCompanyId)
        {
            return PluginStoragePath.CompanyScopedDirectory(DirectoryName, companyId, primaryCompanyId);
        }

        public IReadOnlyList<LedgerEntry> Entries()
        {
            lock (_gate)
            {
                var entries = new List<LedgerEntry>();
                foreach (var path in Files())
                {
                    LedgerEntry entry;
                    try
                    {
                        // Listing has a side effect: entries that cannot be decrypted or that fail
                        // validation are deleted here.
                        entry = ReadOrDrop(path);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // The file stays until a later pass can read it. Dropping
                        // it because of a transient access failure forgets the
                        // material the reconciliation has to acknowledge.
                        AppLog.Warn(
                            "Reconciliation", "could not read a ledger file, it stays as it is", ex);
                        continue;
                    }

                    if (entry != null)
                    {
                        entries.Add(entry);
                    }
                }

                return entries;
            }
        }

        public void Update(Guid documentId, Func<LedgerEntry, LedgerEntry> change)
        {
            // TryRead rejects entries with an empty DocumentId, so an entry stored under it would
            // be dropped on its next read.
            if (documentId == Guid.Empty)
            {
                throw new ArgumentException("A document is required.");
            }

            lock (_gate)
            {
                var path = PathOf(documentId);
                LedgerEntry current;
                if (File.Exists(path))
                {
                    // An unreadable stored entry is dropped and the change starts
                    // from nothing.
                    current = ReadOrDrop(path);
                }
                else
                {
                    current = null;
                }

                // Runs under the lock. Returning null leaves any stored file untouched, so
                // deleting an entry goes through Remove.
                var replacement = change(current);
                if (replacement == null)
                {
                    return;
                }

                // The folder is created only when writing, so a store that was never written lists
                // no entries.
                Directory.CreateDirectory(_directory);
                Write(path, replacement);
            }
        }

        public void Remove(Guid documentId)
        {
            lock (_gate)
            {
                DeleteQuietly(PathOf(documentId));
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

        private string PathOf(Guid documentId)
        {
            // "N" formats the id as 32 hex digits with no hyphens.
            return Path.Combine(_directory, documentId.ToString("N") + Extension);
        }

        private List<string> Files()
        {
            if (!Directory.Exists(_directory))
            {
                return new List<string>();
            }

            // Temporary files end in ".tmp", so a write in progress is never listed.
            return Directory.GetFiles(_directory, "*" + Extension).ToList();
        }

        // A file that cannot be decrypted and understood is deleted: it could
        // never be delivered again and would hold disk forever.
        private static LedgerEntry ReadOrDrop(string path)
        {
            var entry = TryRead(path);
            if (entry == null)
            {
                DeleteQuietly(path);
            }

            return entry;
        }

        private static LedgerEntry TryRead(string path)
        {
            try
            {
                var protectedBytes = File.ReadAllBytes(path);
                var json = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
                var entry = JsonConvert.DeserializeObject<LedgerEntry>(Encoding.UTF8.GetString(json));
                // An entry without a document, an organization or a line list counts as unreadable
                // and gets deleted.
                if (entry == null || entry.DocumentId == Guid.Empty || string.IsNullOrWhiteSpace(entry.OrganizationId)
                    || entry.Lines == null)
                {
                    return null;
                }

                return entry;
            }
            catch (Exception ex) when (ex is CryptographicException || ex is JsonException)
            {
                return null;
            }
        }

        private static void Write(string path, LedgerEntry entry)
        {
            var json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(entry));
            var protectedBytes = ProtectedData.Protect(json, Entropy, DataProtectionScope.LocalMachine);
            // Written beside the target and then swapped in, so a failed write leaves the previous
            // entry whole.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, protectedBytes);
                if (File.Exists(path))
                {
                    File.Replace(temporary, path, null);
                }
                else
                {
                    File.Move(temporary, path);
                }
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }

        private static void DeleteQuietly(string path)
        {
            try
            {
                // File.Delete does not throw for a missing file, so a path removed twice is
                // harmless.
                File.Delete(path);
            }
            catch (Exception)
            {
                // An entry that is not removed is retried on the next pass.
            }
        }
    }
}
