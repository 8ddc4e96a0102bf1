/*
 * Works out where the plugin's own files and folders live. Candidates gives an ordered list: only
 * the per-flow override root when one is set, otherwise the InvoiceAI folder under common
 * application data, then the assembly's folder, then that folder's parent. Resolve takes the first
 * candidate holding the file, and ResolveDirectory the first holding a marker file; each falls
 * back to the first candidate. The company-scoped variants put a sanitized company id into the
 * name unless UseLegacyPath chooses the unscoped name. A root set through UseRootForCurrentContext
 * lasts until its returned scope is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace InvoiceAI.Infrastructure.Storage
{
    // Where the plugin keeps the files it writes for itself, such as its settings
    // and the match ledger. Several candidate locations are tried in order.
    internal static class PluginStoragePath
    {
        // A storage root that replaces every candidate location for the current
        // asynchronous flow.
        private static readonly AsyncLocal<string> RootOverride = new AsyncLocal<string>();

        /// <summary>
        /// Async flows started inside the scope inherit the root. Disposing restores the value seen
        /// at entry, so nested scopes unwind correctly only when disposed in reverse order.
        /// </summary>
        public static IDisposable UseRootForCurrentContext(string root)
        {
            var previous = RootOverride.Value;
            RootOverride.Value = root;
            return new RootScope(() => RootOverride.Value = previous);
        }

        private sealed class RootScope : IDisposable
        {
            private readonly Action _restore;

            public RootScope(Action restore)
            {
                _restore = restore;
            }

            public void Dispose()
            {
                _restore();
            }
        }

        public static string[] Candidates(string fileName)
        {

            // When the assembly location yields no directory, the current directory "." stands in.
            return Candidates(fileName, Path.GetDirectoryName(typeof(PluginStoragePath).Assembly.Location) ?? ".");
        }

        internal static string[] Candidates(string fileName, string dllDir)
        {
            // An override yields exactly one candidate, so no file outside that root is found or
            // written.
            var scoped = RootOverride.Value;
            if (scoped != null)
            {
                return new[] { Path.Combine(scoped, fileName) };
            }

            // A root directory has no parent, and then the assembly folder appears twice in the
            // list.
            var parent = Directory.GetParent(dllDir)?.FullName ?? dllDir;
            var commonAppData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "InvoiceAI");
            // The order is the precedence: an existing file in common application data shadows
            // copies beside the assembly.
            return new[] { Path.Combine(commonAppData, fileName), Path.Combine(dllDir, fileName), Path.Combine(parent, fileName) };
        }

        public static string Resolve(string fileName)
        {
            return Resolve(Candidates(fileName));
        }

        internal static string Resolve(string[] candidates)
        {
            // With no existing file, the preferred first location is returned, so a new file is
            // created there.
            return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
        }

        // A directory counts as present only when its own content is there;
        // otherwise an empty directory left behind by a failed write would
        // shadow the content of another location.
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
            // Each invalid file-name character becomes "_": "ledger.json" with company "a/b" gives
            // "ledger.a_b.json", and "match-ledger" with "c1" gives "match-ledger.c1".
            var safeCompanyId = string.Join("_", companyId.Split(Path.GetInvalidFileNameChars()));
            return baseName + "." + safeCompanyId + extension;
        }

        // The unscoped names belong to the primary company, and are also used
        // when either company id is unknown.
        internal static bool UseLegacyPath(string companyId, string primaryCompanyId)
        {
            // For example, companies "c1" and primary "c1", or an empty primary, both give the
            // unscoped name.
            return string.IsNullOrEmpty(companyId)
                || string.IsNullOrEmpty(primaryCompanyId)
                || companyId == primaryCompanyId;
        }

        public static string ResolveCompanyScoped(string fileName, string companyId, string primaryCompanyId)
        {
            if (UseLegacyPath(companyId, primaryCompanyId))
            {
                return Resolve(fileName);
            }

            // Deliberately no fallback to the legacy file: its entries can be
            // another company's.
            return Resolve(ScopedFileName(fileName, companyId));
        }

        internal static string ResolveCompanyScoped(
            string fileName, string companyId, string primaryCompanyId, string dllDir)
        {
            // Same choice of name as the public overload, but the assembly folder is supplied by
            // the caller.
            var candidates = Candidates(
                UseLegacyPath(companyId, primaryCompanyId) ? fileName : ScopedFileName(fileName, companyId), dllDir);
            return Resolve(candidates);
        }

        public static string ResolveCompanyScopedDirectory(
            string dirName, string markerFileName, string companyId, string primaryCompanyId)
        {
            if (UseLegacyPath(companyId, primaryCompanyId))
            {
                return ResolveDirectory(dirName, markerFileName);
            }

            return ResolveDirectory(ScopedFileName(dirName, companyId), markerFileName);
        }

        public static string CompanyScopedDirectory(string dirName, string companyId, string primaryCompanyId)
        {
            // Returns the preferred location without checking that it exists, unlike
            // ResolveCompanyScopedDirectory.
            return Candidates(
                UseLegacyPath(companyId, primaryCompanyId) ? dirName : ScopedFileName(dirName, companyId))[0];
        }

        internal static string ResolveCompanyScopedDirectory(
            string dirName, string markerFileName, string companyId, string primaryCompanyId, string dllDir)
        {
            // Mirrors the public directory overload with a caller-supplied assembly folder.
            var candidates = Candidates(
                UseLegacyPath(companyId, primaryCompanyId) ? dirName : ScopedFileName(dirName, companyId), dllDir);
            return ResolveDirectory(candidates, markerFileName);
        }
    }
}
