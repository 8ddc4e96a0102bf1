/*
 * Tracks each upload through a status that moves from Uploaded through Recognizing, then
 * Recognized or Failed, and finally Saved. A random GUID names both files of an upload.
 * RecordUpload creates both files. Every later Record call goes through Change, which reads the
 * entry, applies one mutation and rewrites it, all under one lock. Reads tolerate damage: List
 * drops entries it cannot read and LoadDocument returns null, but Change throws when its entry is
 * missing or unreadable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using InvoiceAI.Application.Importing;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Storage;
using Newtonsoft.Json;

namespace InvoiceAI.Infrastructure.History
{
    /// <summary>
    /// The local record of every uploaded invoice: the file itself, what recognition made of it,
    /// a failure, and the document it was saved as. One entry file and one media file per upload,
    /// in a folder per company. Every public member takes the lock, so records never interleave.
    /// </summary>
    public sealed class InvoiceHistoryStore
    {
        private const string DirectoryName = "invoice-history";
        private const string EntryExtension = ".json";
        private const string MediaExtension = ".media";

        /// <summary>
        /// Holds both file kinds. It is created on the first upload, so it may not exist yet when
        /// List or LoadDocument run.
        /// </summary>
        private readonly string _root;
        private readonly object _gate = new object();

        public InvoiceHistoryStore(string root)
        {
            _root = root ?? throw new ArgumentNullException(nameof(root));
        }

        public static string ResolveRoot(string companyId, string primaryCompanyId)
        {
            return PluginStoragePath.CompanyScopedDirectory(DirectoryName, companyId, primaryCompanyId);
        }

        public InvoiceHistoryEntry RecordUpload(byte[] media, string fileName, string mimeType)
        {
            // A fresh Id names both files, so two uploads with the same file name never collide;
            // UploadedAt is local time with offset, which List sorts by.
            var entry = new InvoiceHistoryEntry
            {
                Id = Guid.NewGuid(),
                FileName = fileName,
                MimeType = mimeType,
                UploadedAt = DateTimeOffset.Now,
                Status = InvoiceHistoryStatus.Uploaded,
            };
            lock (_gate)
            {
                Directory.CreateDirectory(_root);
                // The media file is written before the entry. A null payload is stored as an empty
                // file.
                File.WriteAllBytes(PathOf(entry.Id, MediaExtension), media ?? new byte[0]);
                Write(entry);
            }
            return entry;
        }

        public void RecordRecognitionStarted(Guid id)
        {
            // Starting again clears the previous completion time and error, so an earlier failure
            // is not shown during the new attempt.
            Change(id, entry =>
            {
                entry.Status = InvoiceHistoryStatus.Recognizing;
                entry.RecognitionStartedAt = DateTimeOffset.Now;
                entry.RecognitionCompletedAt = null;
                entry.Error = null;
            });
        }

        public void RecordRecognition(Guid id, ParsedInvoice invoice)
        {
            Change(id, entry =>
            {
                entry.Status = InvoiceHistoryStatus.Recognized;
                entry.Invoice = invoice;
                entry.RecognitionCompletedAt = DateTimeOffset.Now;
                entry.Error = null;
            });
        }

        public void RecordFailure(Guid id, string error)
        {
            Change(id, entry =>
            {
                entry.Status = InvoiceHistoryStatus.Failed;
                // A failure keeps any Invoice stored by an earlier recognition; only the status,
                // time and error change.
                entry.RecognitionCompletedAt = DateTimeOffset.Now;
                entry.Error = error;
            });
        }

        // The invoice is stored as it was sent, so reopening a saved entry shows what went to
        // the back office.
        public void RecordSaved(Guid id, SavedIncomingInvoice document, bool posted, ParsedInvoice invoice)
        {
            Change(id, entry =>
            {
                entry.Status = InvoiceHistoryStatus.Saved;
                entry.Posted = posted;
                entry.SyrveDocumentId = document?.DocumentId;
                // A null invoice keeps whatever recognition stored earlier, and a null document
                // leaves the document id null.
                entry.Invoice = invoice ?? entry.Invoice;
                entry.Error = null;
            });
        }

        /// <summary>Newest upload first. Entry files that can't be read are skipped.</summary>
        public IEnumerable<InvoiceHistoryEntry> List()
        {
            lock (_gate)
            {
                if (!Directory.Exists(_root))
                    return new List<InvoiceHistoryEntry>();
                // Only *.json files are scanned, so media files and leftover .tmp files are
                // ignored. Example: three entry files, one with corrupt JSON, list as two entries.
                return Directory.GetFiles(_root, "*" + EntryExtension)
                    .Select(TryRead)
                    .Where(entry => entry != null)
                    .OrderByDescending(entry => entry.UploadedAt)
                    .ToList();
            }
        }

        /// <summary>The entry with its file, or null when either is gone.</summary>
        public InvoiceHistoryDocument LoadDocument(Guid id)
        {
            lock (_gate)
            {
                var entry = TryRead(PathOf(id, EntryExtension));
                var mediaPath = PathOf(id, MediaExtension);
                // Both parts are required; an entry whose media file is gone is treated like a
                // missing entry.
                if (entry == null || !File.Exists(mediaPath))
                    return null;
                return new InvoiceHistoryDocument { Entry = entry, Media = File.ReadAllBytes(mediaPath) };
            }
        }

        private void Change(Guid id, Action<InvoiceHistoryEntry> change)
        {
            lock (_gate)
            {
                // A missing entry and an unreadable one both end up as InvalidOperationException
                // here, while List and LoadDocument just return nothing.
                var entry = TryRead(PathOf(id, EntryExtension));
                if (entry == null)
                    throw new InvalidOperationException("No history entry " + id.ToString("N") + ".");
                change(entry);
                Write(entry);
            }
        }

        private string PathOf(Guid id, string extension)
        {
            // The N format gives 32 hex digits with no hyphens, so an Id's entry and media files
            // share a base name and differ only by extension.
            return Path.Combine(_root, id.ToString("N") + extension);
        }

        private void Write(InvoiceHistoryEntry entry)
        {
            // Written beside the target and swapped in, so a failed write keeps the previous entry.
            var path = PathOf(entry.Id, EntryExtension);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(entry), Encoding.UTF8);
            // File.Move throws when the destination exists, so the old entry is deleted just
            // before the move.
            if (File.Exists(path))
                File.Delete(path);
            File.Move(temp, path);
        }

        private static InvoiceHistoryEntry TryRead(string path)
        {
            try
            {
                return File.Exists(path)
                    ? JsonConvert.DeserializeObject<InvoiceHistoryEntry>(File.ReadAllText(path, Encoding.UTF8))
                    : null;
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Stored with default Json.NET settings, so property names are the JSON field names; a renamed
    /// property reads back unset from older entries.
    /// </summary>
    public sealed class InvoiceHistoryEntry
    {
        public Guid Id { get; set; }
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public DateTimeOffset UploadedAt { get; set; }
        public InvoiceHistoryStatus Status { get; set; }
        public bool Posted { get; set; }
        public ParsedInvoice Invoice { get; set; }
        public Guid? SyrveDocumentId { get; set; }
        public string Error { get; set; }
        public DateTimeOffset? RecognitionStartedAt { get; set; }
        public DateTimeOffset? RecognitionCompletedAt { get; set; }
    }

    public sealed class InvoiceHistoryDocument
    {
        public InvoiceHistoryEntry Entry { get; set; }
        public byte[] Media { get; set; }
    }
}
