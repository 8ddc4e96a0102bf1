using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using InvoiceAI.Application.Importing;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Strings = InvoiceAI.Localization.Strings;
namespace InvoiceAI.Infrastructure.Settings
{
    /// <summary>
    /// The active company's credentials live in the top-level fields. Other companies' credentials
    /// are parked in Companies until SelectCompany swaps them back in.
    /// </summary>
    public sealed class InvoiceSettings
    {
        private const string FileName = "invoice-settings.json";
        /// <summary>
        /// Cap on parked entries. Once it is exceeded, the entry with the oldest LastUsedAtUtc is
        /// evicted.
        /// </summary>
        private const int MaxCachedCompanies = 20;

        // The loaded file is bound to the path it was read from, and a failed
        // read or an unreadable file forbids writing back any defaults: a busy
        // file or an unusable folder must not cost the saved key, the activated
        // company or the chosen settings.
        private bool _readFailed;
        private bool _unparsable;
        private bool _sawNoFile;
        /// <summary>
        /// Part of every protected key. Changing it makes keys already stored unreadable, because
        /// Unprotect then throws.
        /// </summary>
        private static readonly byte[] ApiKeyEntropy = Encoding.UTF8.GetBytes("InvoiceAI.OrganizationApiKey.v1");
        /// <summary>
        /// A read is tried at most three times, with pauses of 20 ms and then 100 ms between
        /// attempts.
        /// </summary>
        private static readonly TimeSpan[] ReadRetryPauses = { TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(100) };
        public string BackendBaseUrl { get; set; } = "https://invoice.backend.example";
        public string OrganizationId { get; set; } = "";
        private string _organizationApiKey = "";
        public string ActivatedCompanyId { get; set; } = "";

        // The company this installation's older settings file belonged to;
        // empty when the install-level storage was already company-free. Legacy
        // storage files still live there, so later sessions of other companies
        // must keep reading them instead of starting fresh.
        public string LegacyStorageCompanyId { get; set; } = "";
        /// <summary>
        /// Never contains the active company: SelectCompany removes an entry from this list when it
        /// becomes active.
        /// </summary>
        public List<CompanyCredentialEntry> Companies { get; set; } = new List<CompanyCredentialEntry>();

        public sealed class CompanyCredentialEntry
        {
            public string CompanyId { get; set; } = "";
            public string OrganizationId { get; set; } = "";

            private string _organizationApiKey = "";
            public DateTimeOffset? LastLicenseConfirmedAt { get; set; }
            public DateTimeOffset? LastLicenseExpiration { get; set; }
            public DateTimeOffset LastUsedAtUtc { get; set; }

            [JsonProperty("protectedOrganizationApiKey")]
            public string ProtectedOrganizationApiKey { get; set; }

            [JsonIgnore]
            public string OrganizationApiKey
            {
                get { return _organizationApiKey; }
                set { _organizationApiKey = value ?? ""; }
            }

            internal void RestoreOrganizationApiKey()
            {
                if (!string.IsNullOrEmpty(ProtectedOrganizationApiKey))
                {
                    // Protection is LocalMachine-scoped, so a file copied from another machine
                    // throws here. The exception reaches Load, which reports the file as
                    // unparsable.
                    _organizationApiKey = Unprotect(ProtectedOrganizationApiKey);
                }
            }

            internal void ProtectForStorage()
            {
                // An empty key stores no protected value, so RestoreOrganizationApiKey leaves the
                // key empty after reading.
                ProtectedOrganizationApiKey = string.IsNullOrEmpty(_organizationApiKey)
                    ? null
                    : Protect(_organizationApiKey);
            }
        }

        public string DefaultStoreName { get; set; } = "";
        public bool AutoPostEnabled { get; set; } = false;
        public int QueueRetentionDays { get; set; } = 7;
        public int PriceChangeWarningPercent { get; set; } = 20;
        public bool AllowBackendSupplierCreation { get; set; } = true;
        public bool SendPackagingQuantities { get; set; } = false;
        public SupplierCreationOrder SupplierCreationOrder { get; set; }

        private CatalogProductTypes _catalogProductTypes = CatalogProductTypes.Goods;

        public CatalogProductTypes CatalogProductTypes
        {
            get { return _catalogProductTypes; }
            // Normalized on every assignment, including the one made by deserialization.
            set { _catalogProductTypes = ProductTypeSelection.Normalize(value); }
        }

        public string TerminalUid { get; set; } = "";

        public DateTimeOffset? LastLicenseConfirmedAt { get; set; }
        public DateTimeOffset? LastLicenseExpiration { get; set; }

        [JsonProperty("protectedOrganizationApiKey")]
        public string ProtectedOrganizationApiKey { get; set; }

        [JsonIgnore]
        public string OrganizationApiKey
        {
            get { return _organizationApiKey; }
            set { _organizationApiKey = value ?? ""; }
        }

        /// <summary>
        /// Collects JSON properties that have no matching member, including a plain
        /// "organizationApiKey". It is cleared after reading and before writing, so unknown
        /// properties are never written back.
        /// </summary>
        [JsonExtensionData]
        private IDictionary<string, JToken> ExtensionData { get; set; }
        [JsonIgnore]
        public string UsedPath { get; private set; }
        // The reason a settings file exists but could not be read or understood;
        // shown to the administrator instead of silently pretending there are no
        // settings.
        [JsonIgnore]
        public string LoadError { get; private set; }

        public bool HasCompanyMismatch(string currentCompanyId)
        {
            // An empty id on either side is never a mismatch. "A" against "B" gives true, while ""
            // against "B" gives false.
            return !string.IsNullOrEmpty(ActivatedCompanyId)
                   && !string.IsNullOrEmpty(currentCompanyId)
                   && ActivatedCompanyId != currentCompanyId;
        }

        // A cashier workstation with several companies and no selected company
        // cannot account a supply: there is no company to post against, so the
        // company must be chosen before anything else.
        public bool RequiresCompanySelection(string currentCompanyId)
        {
            return !string.IsNullOrEmpty(OrganizationId) && string.IsNullOrEmpty(currentCompanyId);
        }

        // A connected key whose settings carry no company id: the key authorizes
        // whatever company a later session selects, so the next connection
        // completion redoes the handshake and rebinds the key to that company.
        public bool NeedsCompanyReactivation()
        {
            return !string.IsNullOrEmpty(OrganizationId) && string.IsNullOrEmpty(ActivatedCompanyId);
        }
        public void SelectCompany(string companyId)
        {
            if (string.IsNullOrEmpty(companyId))
            {
                return;
            }

            // An unbound company has no local share of the key yet, and a later
            // connection completion hands the key to whichever company it was
            // saved under: before that share is established, activating another
            // company would immediately save the key under the wrong one, and the
            // share found on the next open would overwrite the configuration just
            // entered.
            if (string.IsNullOrEmpty(ActivatedCompanyId))
            {
                return;
            }

            if (ActivatedCompanyId == companyId)
            {
                return;
            }

            // Parks the active company's credentials, replacing any older parked entry for the
            // same company.
            Companies.RemoveAll(c => c.CompanyId == ActivatedCompanyId);
            Companies.Add(new CompanyCredentialEntry
            {
                CompanyId = ActivatedCompanyId,
                OrganizationId = OrganizationId,
                OrganizationApiKey = OrganizationApiKey,
                LastLicenseConfirmedAt = LastLicenseConfirmedAt,
                LastLicenseExpiration = LastLicenseExpiration,
                LastUsedAtUtc = DateTimeOffset.UtcNow
            });
            EvictOldestCompanyIfOverCap();

            var selected = Companies.FirstOrDefault(c => c.CompanyId == companyId);
            if (selected != null)
            {
                OrganizationId = selected.OrganizationId;
                OrganizationApiKey = selected.OrganizationApiKey;
                ActivatedCompanyId = selected.CompanyId;
                LastLicenseConfirmedAt = selected.LastLicenseConfirmedAt;
                LastLicenseExpiration = selected.LastLicenseExpiration;
                // The selected company's credentials now exist only in the top-level fields.
                Companies.Remove(selected);
                return;
            }

            // No cached entry for this company: it has never been connected with
            // these credentials, so no connection is carried over.
            OrganizationId = "";
            OrganizationApiKey = "";
            ActivatedCompanyId = "";
            LastLicenseConfirmedAt = null;
            LastLicenseExpiration = null;
        }

        private void EvictOldestCompanyIfOverCap()
        {
            if (Companies.Count <= MaxCachedCompanies)
            {
                return;
            }

            // OrderBy is stable, so among equal timestamps the earliest-listed entry is evicted.
            var oldest = Companies.OrderBy(c => c.LastUsedAtUtc).First();
            Companies.Remove(oldest);
        }

        // Every location the settings file may live in, the preferred one first.
        public static string[] CandidatePaths()
        {
            return PluginStoragePath.Candidates(FileName);
        }

        public static InvoiceSettings Load()
        {
            return Load(Thread.Sleep);
        }

        /// <summary>
        /// The pause is passed in, so the waits between read attempts can be replaced.
        /// </summary>
        internal static InvoiceSettings Load(Action<TimeSpan> pause)
        {
            // The locations are consulted in order and the first one holding a
            // settings file decides the outcome.
            foreach (var candidate in CandidatePaths())
            {
                // Only a missing file moves the search on. A file that exists but cannot be read
                // or parsed ends the search, and later candidates are not consulted.
                if (!File.Exists(candidate))
                {
                    continue;
                }

                string json;
                try
                {
                    json = ReadWithRetries(candidate, pause);
                }
                catch (Exception ex)
                {
                    // _readFailed makes Save throw until a later load succeeds.
                    var unreadable = new InvoiceSettings { _readFailed = true };
                    unreadable.SetLoadError(Strings.Format("Settings_LoadFailed", candidate, ex.Message));
                    return unreadable;
                }

                try
                {
                    var settings = DeserializeFromStorage(json);
                    settings.SetUsedPath(candidate);
                    return settings;
                }
                catch (Exception ex)
                {
                    // Unlike a read failure, an unparsable file does not block Save. UsedPath
                    // stays null, so Save writes to the preferred location.
                    var unparsable = new InvoiceSettings { _unparsable = true };
                    unparsable.SetLoadError(Strings.Format("Settings_LoadFailed", candidate, ex.Message));
                    return unparsable;
                }
            }

            var missing = new InvoiceSettings { _sawNoFile = true };
            // This terminal uid exists only in memory until a save, so every load that finds no
            // file gets a different one.
            missing.EnsureTerminalUid();
            missing.SetLoadError(Strings.Format("Settings_FileNotCreatedYet", PreferredPath()));
            return missing;
        }

        // Antivirus, backup or sync agents may hold a fresh settings file for a
        // fraction of a second after it is written; a read attempted in that
        // window fails although the file is valid.
        private static string ReadWithRetries(string path, Action<TimeSpan> pause)
        {
            // Attempts 0 and 1 pause after an IO or access failure, and attempt 2 lets the
            // exception through. Any other exception type propagates at once.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return File.ReadAllText(path);
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < ReadRetryPauses.Length)
                {
                    pause(ReadRetryPauses[attempt]);
                }
            }
        }

        public static InvoiceSettings Load(string companyId)
        {
            var settings = Load();
            // A null or empty company id leaves the loaded credentials as they are.
            settings.SelectCompany(companyId);
            return settings;
        }

        // A file could not be read, or one has appeared since a load that found
        // none. Writing defaults over it would lose the settings it holds.
        public bool HasUnreadFile()
        {
            if (_readFailed)
            {
                return true;
            }

            // Checks the disk on every call, so a file created by another process after the load
            // blocks Save.
            return _sawNoFile && CandidatePaths().Any(File.Exists);
        }

        // The settings file could not be read, or did not hold valid settings.
        public bool HasUnusableFile()
        {
            return HasUnreadFile() || _unparsable;
        }

        // The file is written to the path it was read from, or otherwise to the
        // preferred location, through a temporary file beside it.
        public string Save()
        {
            if (HasUnreadFile())
            {
                throw new IOException(Strings.Get("Settings_NotOverwritten"));
            }

            // Once a load has found a file, Save goes back to that same location, even when an
            // earlier candidate is preferred.
            var target = string.IsNullOrEmpty(UsedPath) ? PreferredPath() : UsedPath;
            var directory = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The temporary file sits in the target's own folder, so Replace and Move stay on one
            // volume.
            var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, SerializeForStorage());
                if (File.Exists(target))
                {
                    // Replace swaps the written file in over the existing one;
                    // without an existing file Move installs it.
                    File.Replace(temporary, target, null);
                }
                else
                {
                    File.Move(temporary, target);
                }
            }
            finally
            {
                // After a successful Replace or Move the temporary file is gone. It is deleted
                // only when a step failed, and the exception still propagates.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }

            // Also clears _sawNoFile, so a file that exists after this save no longer counts as
            // unread.
            SetUsedPath(target);
            return target;
        }

        internal static InvoiceSettings DeserializeFromStorage(string json)
        {
            // A JSON "null" yields default settings instead of a null reference.
            var settings = JsonConvert.DeserializeObject<InvoiceSettings>(json) ?? new InvoiceSettings();
            settings.RestoreOrganizationApiKey();
            settings.EnsureTerminalUid();
            // Runs before the Companies keys are restored. A throw from any Unprotect call fails
            // the whole load.
            settings.EnsureLegacyStorageCompanyId();
            foreach (var entry in settings.Companies)
            {
                entry.RestoreOrganizationApiKey();
            }

            return settings;
        }

        internal string SerializeForStorage()
        {
            // Serializing changes this object: it assigns a terminal uid if missing, refreshes the
            // protected fields and drops the extension data.
            EnsureTerminalUid();
            ProtectedOrganizationApiKey = string.IsNullOrEmpty(_organizationApiKey)
                ? null
                : Protect(_organizationApiKey);
            foreach (var entry in Companies)
            {
                entry.ProtectForStorage();
            }
            ExtensionData = null;
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        private static string PreferredPath()
        {
            return CandidatePaths()[0];
        }

        private void RestoreOrganizationApiKey()
        {
            if (!string.IsNullOrEmpty(ProtectedOrganizationApiKey))
            {
                _organizationApiKey = Unprotect(ProtectedOrganizationApiKey);
            }
            else if (ExtensionData != null
                     && ExtensionData.TryGetValue("organizationApiKey", out var plainKey))
            {
                // A plain key from an older file is accepted once. The next save writes only the
                // protected form.
                _organizationApiKey = (string)plainKey ?? "";
            }

            ExtensionData = null;
        }

        private void EnsureTerminalUid()
        {
            // An empty or malformed uid is replaced by a fresh one in "D" form, for example
            // 8-4-4-4-12 hex digits with hyphens.
            if (!Guid.TryParse(TerminalUid, out _))
            {
                TerminalUid = Guid.NewGuid().ToString("D");
            }
        }

        private void EnsureLegacyStorageCompanyId()
        {
            // A settings file saved before company-scoped storage has the legacy
            // company as its activated one: that company keeps the unscoped
            // storage, and other companies never adopt it.
            if (string.IsNullOrEmpty(LegacyStorageCompanyId) && !string.IsNullOrEmpty(ActivatedCompanyId))
            {
                LegacyStorageCompanyId = ActivatedCompanyId;
            }
        }

        private static string Protect(string value)
        {
            return Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(value),
                ApiKeyEntropy,
                DataProtectionScope.LocalMachine));
        }

        private static string Unprotect(string value)
        {
            var protectedBytes = Convert.FromBase64String(value);
            var bytes = ProtectedData.Unprotect(
                protectedBytes,
                ApiKeyEntropy,
                DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(bytes);
        }

        private void SetUsedPath(string path)
        {
            UsedPath = path;
            LoadError = null;
            // _readFailed is deliberately left set, because only a fresh load may lift the block
            // on Save.
            _unparsable = false;
            _sawNoFile = false;
        }

        private void SetLoadError(string message)
        {
            LoadError = message;
        }
    }
}
