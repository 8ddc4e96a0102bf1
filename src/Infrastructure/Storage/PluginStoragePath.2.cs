using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace InvoiceAI.Infrastructure.Storage
{
    /// <summary>
    /// Where local plugin files live: the plugin's folder under the
    /// system-wide ProgramData folder, then the plugin dll dir, then its parent.
    /// </summary>
    internal static class PluginStoragePath
    {
        /// <summary>
        /// AsyncLocal keeps the override per async flow, so parallel tests see only their own root.
        /// </summary>
        private static readonly AsyncLocal<string?> RootOverride = new AsyncLocal<string?>();

        /// <summary>
        /// Test-only scoped switch of <see cref="PluginStoragePath.Candidates(string)"/>.
        /// Keeps tests away from real data and lets two tests run concurrently
        /// without sharing a single global.
        /// </summary>
        public static IDisposable UseRootForCurrentContext(string root)
        {
            // The previous value is restored on dispose, so nested scopes unwind in order.
            var previous = RootOverride.Value;
            RootOverride.Value = root;
            return new RootScope(() => RootOverride.Value = previous);
        }

        public static string[] Candidates(string fileName)
        {
            return Candidates(
                fileName,
                Path.GetDirectoryName(typeof(PluginStoragePath).Assembly.Location) ?? ".");
        }

        /// <summary>
        /// Same as <see cref="Candidates(string)"/> but with the plugin dll's
        /// own directory passed in, so the real ProgramData -> dllDir ->
        /// dllDir-parent fallback chain can be tested without a mocked
        /// filesystem.
        /// </summary>
        internal static string[] Candidates(string fileName, string dllDir)
        {
            var override_ = RootOverride.Value;
            if (override_ != null)
            {
                // With an override there is exactly one candidate, so real ProgramData and dll
                // folders are never touched.
                return new[] { Path.Combine(override_, fileName) };
            }

            // For a root directory GetParent returns null and the dll dir itself is used, so the
            // last two candidates can be the same.
            var dllParent = Directory.GetParent(dllDir)?.FullName ?? dllDir;
            var commonData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "InvoiceAI");
            return new[]
            {
                Path.Combine(commonData, fileName),
                Path.Combine(dllDir, fileName),
                Path.Combine(dllParent, fileName),
            };
        }

        public static string Resolve(string fileName)
        {
            return Resolve(Candidates(fileName));
        }

        internal static string Resolve(string[] candidates)
        {
            // When no candidate exists yet, the ProgramData path is returned so new files are
            // created there.
            return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
        }

        /// <summary>
        /// For directory-shaped storage. <paramref name="markerFileName"/> decides
        /// which of the fallback locations already holds real data; if none does,
        /// falls back to the first candidate so new data always has one
        /// predictable home to be created in.
        /// </summary>
        public static string ResolveDirectory(string dirName, string markerFileName)
        {
            return ResolveDirectory(Candidates(dirName), markerFileName);
        }

        internal static string ResolveDirectory(string[] candidates, string markerFileName)
        {
            return candidates.FirstOrDefault(dir => File.Exists(Path.Combine(dir, markerFileName)))
                ?? candidates[0];
        }

        internal static string ScopedFileName(string fileName, string companyId)
        {
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var extension = Path.GetExtension(fileName);
            // Invalid file-name characters are each replaced by "_", e.g. "a/b" gives
            // "invoice-settings.a_b.json".
            var safeCompanyId = string.Join(
                "_",
                companyId.Split(Path.GetInvalidFileNameChars()));
            return baseName + "." + safeCompanyId + extension;
        }

        internal static bool UseLegacyPath(string companyId, string primaryCompanyId)
        {
            // An empty company or empty primary id also falls back to the unscoped name, so old
            // single-company files stay found.
            return string.IsNullOrEmpty(companyId)
                || string.IsNullOrEmpty(primaryCompanyId)
                || companyId == primaryCompanyId;
        }

        /// <summary>
        /// File-shaped storage keeps the primary company's file on its
        /// historical path and an explicit per-company file for any other
        /// company, so the primary path never moves away from old data.
        /// </summary>
        public static string ResolveCompanyScoped(
            string fileName,
            string companyId,
            string primaryCompanyId)
        {
            if (!UseLegacyPath(companyId, primaryCompanyId))
            {
                return Resolve(ScopedFileName(fileName, companyId));
            }

            return Resolve(fileName);
        }

        internal static string ResolveCompanyScoped(
            string fileName,
            string companyId,
            string primaryCompanyId,
            string dllDir)
        {
            return Resolve(Candidates(
                UseLegacyPath(companyId, primaryCompanyId)
                    ? fileName
                    : ScopedFileName(fileName, companyId),
                dllDir));
        }

        public static string ResolveCompanyScopedDirectory(
            string dirName,
            string markerFileName,
            string companyId,
            string primaryCompanyId)
        {
            return UseLegacyPath(companyId, primaryCompanyId)
                ? ResolveDirectory(dirName, markerFileName)
                : ResolveDirectory(ScopedFileName(dirName, companyId), markerFileName);
        }

        internal static string ResolveCompanyScopedDirectory(
            string dirName,
            string markerFileName,
            string companyId,
            string primaryCompanyId,
            string dllDir)
        {
            return ResolveDirectory(Candidates(
                UseLegacyPath(companyId, primaryCompanyId)
                    ? dirName
                    : ScopedFileName(dirName, companyId),
                dllDir), markerFileName);
        }

        private sealed class RootScope : IDisposable
        {
            private readonly Action _restore;

            public RootScope(Action restore)
            {
                _restore = restore;
            }

            public void Dispose() => _restore();
        }
    }
}
