/*
 * Carries an update check's result to DownloadAndApplyAsync, which downloads DownloadUrl and
 * verifies it against Sha256 and SignatureBase64.
 */
using InvoiceAI.Infrastructure.Backend;

namespace InvoiceAI.Infrastructure.Update
{
    public sealed class PluginUpdateStatus
    {
        public string CurrentVersion;
        public string LatestVersion;
        public string Changelog;
        public bool UpdateAvailable;
        public string DownloadUrl;
        public string Sha256;
        public string SignatureBase64;
    }
}
