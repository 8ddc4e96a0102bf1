/*
 * Field bag filled from the latest-release response; every field is a raw string taken as returned
 * and may be null.
 */
using System;
using InvoiceAI.Localization;

namespace InvoiceAI.Infrastructure.Backend
{
    public sealed class LatestPluginRelease
    {
        public string Version;
        public string Changelog;
        public string Sha256;
        public string SignatureBase64;
        public string DownloadUrl;
    }
}
