using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using InvoiceAI.Application.Importing;
using InvoiceAI.Infrastructure.Storage;
using InvoiceAI.Localization;
using System.Security.Cryptography;
using System.Text;

namespace InvoiceAI.Infrastructure.Settings
{
    public sealed class InvoiceSettings
    {
        private const string FileName = "invoice-settings.json";
        private const int MaxCachedCompanies = 20;
        /// <summary>
        /// Changing this entropy makes every stored protected key unreadable on Unprotect.
        /// </summary>
        private static readonly byte[] ApiKeyEntropy = Encoding.UTF8.GetBytes("InvoiceAI.OrganizationApiKey.v1");

        /// <summary>
        /// Default used for fresh installs. Existing files keep their saved value.
        /// </summary>
        public string BackendBaseUrl { get; set; } = "https://invoice.example";
        public string OrganizationId { get; set; } = "";
        private string _organizationApiKey = "";
        /// <summary>Persisted only through DPAPI by the save path below.</summary>
        [JsonIgnore]
        public string OrganizationApiKey
        {
            get => _organizationApiKey;
            // Null is stored as "", so callers can test the key with string.IsNullOrEmpty alone.
            set => _organizationApiKey = value ?? "";
        }
        /// <summary>DPAPI-protected envelope; never a plaintext API key.</summary>
        [JsonProperty("protectedOrganizationApiKey")]
        public string? ProtectedOrganizationApiKey { get; set; }
        /// <summary>Company for which the active key was activated.</summary>
        public string ActivatedCompanyId { get; set; } = "";
        public string LegacyStorageCompanyId { get; set; } = "";
        public List<CompanyCredentialEntry> Companies { get; set; } = new List<CompanyCredentialEntry>();
        public string DefaultStoreName { get; set; } = "";
        public int QueueRetentionDays { get; set; } = 7;
        public bool AutoPostEnabled { get; set; } = false;
        public bool SendPackagingQuantities { get; set; } = false;
        public int PriceChangeWarningPercent { get; set; } = 20;
        public bool AllowBackendSupplierCreation { get; set; } = true;
        public SupplierCreationOrder SupplierCreationOrder { get; set; } =
            SupplierCreationOrder.SupplierThenProduct;
        public string TerminalUid { get; set; } = "";
        /// <summary>Last confirmed organization authority for offline review.</summary>
        public DateTimeOffset? LastLicenseConfirmedAt { get; set; }
        public DateTimeOffset? LastLicenseExpiration { get; set; }
        /// <summary>
        /// Unknown JSON fields land here on load, which is how the old plaintext key is read once.
        /// </summary>
        [JsonExtensionData]
        private IDictionary<string, JToken>? ExtensionData { get; set; }
        [JsonIgnore]
        public string? UsedPath { get; private set; }
        [JsonIgnore]
        public string? LoadError { get; private set; }
        private string? _unreadablePath;

        /// <summary>
        /// True when this config was saved against a different company than the
        /// one currently open.
        ///
        /// A null/empty CurrentCompanyId means "nobody is logged in", which is
        /// never a mismatch; an empty cached company ID never is either, so a
        /// legacy config without the field is not flagged as wrong.
        /// </summary>
        public bool HasCompanyMismatch(string currentCompanyId)
        {
            return !string.IsNullOrEmpty(ActivatedCompanyId)
                && !string.IsNullOrEmpty(currentCompanyId)
                && ActivatedCompanyId != currentCompanyId;
        }

        /// <summary>
        /// True when an organization is linked, but no company is open yet.
        /// Distinct from <see cref="HasCompanyMismatch"/>: there is no current
        /// company to compare to at all.
        /// </summary>
        public bool RequiresCompanySelection(string currentCompanyId)
        {
            return !string.IsNullOrEmpty(OrganizationId)
                && string.IsNullOrEmpty(currentCompanyId);
        }

        /// <summary>
        /// True when an organization is linked but its active activation has no
        /// company binding. This happens after the cashier selects a company
        /// that is not cached: the previous company's API key must not be reused
        /// under a different company, so the server has to activate it first.
        /// </summary>
        public bool NeedsCompanyReactivation()
        {
            return !string.IsNullOrEmpty(OrganizationId) && string.IsNullOrEmpty(ActivatedCompanyId);
        }

        /// <summary>
        /// Activates this terminal's stored API key for the given company.
        /// Switching to a cached company restores that company's key; selecting
        /// an unknown company clears the active key until the server activates
        /// it for that company.
        ///
        /// No-op when this config has no activated company yet (nothing to
        /// reassign) or when the passed ID is empty (no company logged in
        /// right now — nothing to switch to).
        /// </summary>
        public void SelectCompany(string companyId)
        {
            if (string.IsNullOrEmpty(companyId))
            {
                return;
            }

            if (string.IsNullOrEmpty(ActivatedCompanyId))
            {
                return;
            }

            if (ActivatedCompanyId == companyId)
            {
                return;
            }

            // The outgoing company is saved first so switching back restores its key and licence
            // dates.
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
            // The cap is checked after adding, so at most 20 inactive companies are kept; the
            // least recently used is dropped.
            EvictOldestCompanyIfOverCap();

            var cached = Companies.FirstOrDefault(c => c.CompanyId == companyId);
            if (cached != null)
            {
                OrganizationId = cached.OrganizationId;
                OrganizationApiKey = cached.OrganizationApiKey;
                ActivatedCompanyId = cached.CompanyId;
                LastLicenseConfirmedAt = cached.LastLicenseConfirmedAt;
                LastLicenseExpiration = cached.LastLicenseExpiration;
                // The now-active company leaves the cache; its state lives only in the top-level
                // fields until the next switch.
                Companies.Remove(cached);
            }
            else
            {
                // First use of this company on this terminal: nothing is active
                // until the server activates it.
                OrganizationId = "";
                OrganizationApiKey = "";
                ActivatedCompanyId = "";
                LastLicenseConfirmedAt = null;
                LastLicenseExpiration = null;
            }
        }

        private void EvictOldestCompanyIfOverCap()
        {
            if (Companies.Count <= MaxCachedCompanies)
            {
                return;
            }

            // Only one entry is removed, which is enough because each switch adds exactly one.
            Companies.Remove(Companies.OrderBy(c => c.LastUsedAtUtc).First());
        }

        /// <summary>
        /// Every place the config may live, in the same order Load looks at them.
        /// </summary>
        public static string[] CandidatePaths()
        {
            return PluginStoragePath.Candidates(FileName);
        }

        public static InvoiceSettings Load()
        {
            // The first directory that already holds a config wins; otherwise
            // the config goes to the primary plugin data directory.
            foreach (var path in CandidatePaths())
            {
                // Candidates are tried in order; a later file is read only when earlier paths do
                // not exist.
                if (!File.Exists(path))
                {
                    continue;
                }

                try
                {
                    var loaded = DeserializeFromStorage(File.ReadAllText(path));
                    loaded.SetUsedPath(path);
                    return loaded;
                }
                catch (Exception error)
                {
                    // An unreadable file yields defaults with LoadError set and no UsedPath, so a
                    // later Save writes to the preferred path, and refuses when that is the broken file.
                    var failed = new InvoiceSettings { _unreadablePath = path };
                    failed.SetLoadError(Strings.Format("Settings_LoadFailed", path, error.Message));
                    return failed;
                }
            }

            var empty = new InvoiceSettings();
            // A fresh terminal gets its UID at once, so the value is stable within this session
            // even before the first save.
            empty.EnsureTerminalUid();
            empty.SetLoadError(Strings.Format("Settings_FileNotCreatedYet", PreferredPath()));
            return empty;
        }

        /// <summary>
        /// Loads settings and activates them for <paramref name="companyId"/>.
        /// </summary>
        public static InvoiceSettings Load(string companyId)
        {
            var settings = Load();
            // Selection happens after load, so a company switch is applied to the cached entries
            // before any caller sees the key.
            settings.SelectCompany(companyId);
            return settings;
        }

        public string Save()
        {
            // Saving goes back to the file that was loaded, keeping data in the fallback folder it
            // was found in.
            var path = string.IsNullOrEmpty(UsedPath) ? PreferredPath() : UsedPath;
            if (path == _unreadablePath)
            {
                throw new IOException(Strings.Get("Settings_NotOverwritten"));
            }

            var directory = Path.GetDirectoryName(path!);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Never expose a half-written licensing/company config. Replace is
            // atomic on one NTFS volume; File.Move is used first for new files.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, SerializeForStorage());
                if (File.Exists(path))
                {
                    File.Replace(temporary, path!, null);
                }
                else
                {
                    File.Move(temporary, path!);
                }
            }
            finally
            {
                // Runs after a failed write or move too, so no stray .tmp files remain.
                if (File.Exists(temporary)) File.Delete(temporary);
            }

            SetUsedPath(path);
            return path!;
        }

        internal static InvoiceSettings DeserializeFromStorage(string json)
        {
            var settings = JsonConvert.DeserializeObject<InvoiceSettings>(json) ?? new InvoiceSettings();
            // The key must be restored before ExtensionData is cleared, or a legacy plaintext key
            // would be lost.
            settings.RestoreOrganizationApiKey();
            settings.EnsureTerminalUid();
            // Older configs without this field take the activated company as their legacy storage
            // owner.
            settings.EnsureLegacyStorageCompanyId();
            foreach (var entry in settings.Companies)
            {
                entry.RestoreOrganizationApiKey();
            }

            return settings;
        }

        internal string SerializeForStorage()
        {
            EnsureTerminalUid();
            // An empty key is written as null rather than encrypting an empty string.
            ProtectedOrganizationApiKey = string.IsNullOrEmpty(_organizationApiKey)
                ? null
                : Protect(_organizationApiKey);
            foreach (var entry in Companies)
            {
                entry.ProtectForStorage();
            }

            // A legacy plaintext key arrives through ExtensionData; it is never
            // written back.
            ExtensionData = null;
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        private static string PreferredPath() => CandidatePaths()[0];

        private void RestoreOrganizationApiKey()
        {
            if (!string.IsNullOrEmpty(ProtectedOrganizationApiKey))
            {
                // Unprotect throws on another machine or a corrupt value; Load then reports the
                // file as failed to load.
                _organizationApiKey = Unprotect(ProtectedOrganizationApiKey!);
            }
            else if (ExtensionData != null
                && ExtensionData.TryGetValue("organizationApiKey", out var legacyKey))
            {
                _organizationApiKey = (string?)legacyKey ?? "";
            }

            ExtensionData = null;
        }

        private void EnsureTerminalUid()
        {
            if (!Guid.TryParse(TerminalUid, out _))
            {
                TerminalUid = Guid.NewGuid().ToString("D");
            }
        }

        private void EnsureLegacyStorageCompanyId()
        {
            if (string.IsNullOrEmpty(LegacyStorageCompanyId)
                && !string.IsNullOrEmpty(ActivatedCompanyId))
            {
                LegacyStorageCompanyId = ActivatedCompanyId;
            }
        }

        private static string Protect(string value)
        {
            // Bind the encrypted secret to this Windows installation instead of
            // the profile of whichever cashier happened to activate it.
            var bytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(value),
                ApiKeyEntropy,
                DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(bytes);
        }

        private static string Unprotect(string value)
        {
            var bytes = ProtectedData.Unprotect(
                Convert.FromBase64String(value),
                ApiKeyEntropy,
                DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(bytes);
        }

        private void SetUsedPath(string path)
        {
            UsedPath = path;
            LoadError = null;
        }

        private void SetLoadError(string message) => LoadError = message;

        /// <summary>
        /// One activation per Syrve company, with its own organization, license
        /// state and API key.
        /// </summary>
        public sealed class CompanyCredentialEntry
        {
            public string CompanyId { get; set; } = "";
            public string OrganizationId { get; set; } = "";
            private string _organizationApiKey = "";
            [JsonIgnore]
            public string OrganizationApiKey
            {
                get => _organizationApiKey;
                set => _organizationApiKey = value ?? "";
            }
            [JsonProperty("protectedOrganizationApiKey")]
            public string? ProtectedOrganizationApiKey { get; set; }
            public DateTimeOffset? LastLicenseConfirmedAt { get; set; }
            public DateTimeOffset? LastLicenseExpiration { get; set; }
            public DateTimeOffset LastUsedAtUtc { get; set; }
            internal void RestoreOrganizationApiKey()
            {
                if (!string.IsNullOrEmpty(ProtectedOrganizationApiKey))
                {
                    _organizationApiKey = Unprotect(ProtectedOrganizationApiKey!);
                }
            }
            internal void ProtectForStorage()
            {
                ProtectedOrganizationApiKey = string.IsNullOrEmpty(_organizationApiKey)
                    ? null
                    : Protect(_organizationApiKey);
            }
        }
    }
}
