using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using InvoiceAI.Infrastructure.Backend;

namespace InvoiceAI.Infrastructure.Update
{
    // Orchestrates the update check and the install. The check compares the
    // version the running DLLs were built as (Major.Minor.Build) against the latest
    // release's version.
    //
    // Install order, and why it is this order:
    //   1. download        — a network failure must abort before anything changes
    //   2. SHA-256         — detects a corrupted or truncated download early
    //   3. signature       — detects an integrity failure before the archive is unpacked
    //   4. archive shape   — every expected file is present in the archive
    //   5. back up, then copy
    //
    // Steps 1-4 leave the live plugin untouched.
    public sealed class PluginUpdateService
    {
        // The plugin DLL, this adapter and its satellite resource assemblies, so an
        // update installs them together and never mixes versions.
        private static readonly string[] ExpectedFiles =
        {
            "InvoiceAI.Plugin.dll",
            Path.Combine("Adapters", "InvoiceAI.Adapter.dll"),
            Path.Combine("Adapters", "ru", "InvoiceAI.Adapter.resources.dll"),
            Path.Combine("Adapters", "en", "InvoiceAI.Adapter.resources.dll")
        };

        /// <summary>
        /// Injected so the verifier can be replaced, for example with a key a test generates; the
        /// default constructor binds the embedded release key.
        /// </summary>
        private readonly Func<byte[], byte[], bool> _verifySignature;

        public PluginUpdateService()
            : this(ReleaseSigningPublicKey.Verify)
        {
        }

        /// <summary>
        /// The delegate receives the raw SHA-256 digest of the payload and the decoded signature
        /// bytes, and must return true only for a valid signature.
        /// </summary>
        public PluginUpdateService(Func<byte[], byte[], bool> verifySignature)
        {
            _verifySignature = verifySignature;
        }

        // The semantic version (Major.Minor.Build, no revision) of the running DLLs,
        // compared against the backend-reported latest release version.
        public static Version CurrentVersion
        {
            get { return Normalize(typeof(PluginUpdateService).Assembly.GetName().Version); }
        }

        // The adapter DLL sits in <pluginsDirectory>\Adapters, so the plugins
        // directory is the parent of the assembly's own folder.
        public static string ResolvePluginsDirectory()
        {
            // Going up two levels works only while this assembly is loaded from the Adapters
            // subfolder; loaded from anywhere else, the result is the wrong directory.
            return Path.GetDirectoryName(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
        }

        public async Task<PluginUpdateStatus> CheckForUpdateAsync(BackendClient client)
        {
            var release = await client.GetLatestPluginReleaseAsync().ConfigureAwait(false);
            var current = CurrentVersion;

            // With no published release there is nothing to install; LatestVersion and the
            // download fields stay null.
            if (release is null)
            {
                return new PluginUpdateStatus
                {
                    CurrentVersion = current.ToString(),
                    UpdateAvailable = false
                };
            }

            Version latest;
            // An unparseable release version counts as no update rather than an error, and only a
            // strictly newer version qualifies, so an equal or older release is never offered.
            var updateAvailable = Version.TryParse(release.Version, out latest)
                && Normalize(latest) > current;

            return new PluginUpdateStatus
            {
                CurrentVersion = current.ToString(),
                LatestVersion = release.Version,
                Changelog = release.Changelog,
                UpdateAvailable = updateAvailable,
                DownloadUrl = release.DownloadUrl,
                Sha256 = release.Sha256,
                SignatureBase64 = release.SignatureBase64
            };
        }

        public async Task<PluginUpdateResult> DownloadAndApplyAsync(
            BackendClient client,
            PluginUpdateStatus status,
            string pluginsDirectory)
        {
            // 1. Download — before anything is modified, so a network failure leaves
            //    the existing installation untouched.
            var payload = await client.DownloadPluginReleaseAsync(status.DownloadUrl)
                .ConfigureAwait(false);

            // 2. Verify the SHA-256 integrity digest.
            byte[] hash;
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(payload);
            // Produces lowercase hex without dashes, e.g. "AB-CD" becomes "abcd"; the comparison
            // below also ignores case, so an uppercase published digest still matches.
            var actualSha256 = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            if (!string.Equals(actualSha256, status.Sha256, StringComparison.OrdinalIgnoreCase))
                return PluginUpdateResult.Failed("checksum-mismatch");

            // 3. Verify the detached signature — still before the archive is touched.
            byte[] signature;
            try
            {
                // A null signature becomes an empty array, which the verifier rejects, so a
                // release without a signature fails as signature-invalid.
                signature = Convert.FromBase64String(status.SignatureBase64 ?? "");
            }
            catch (FormatException)
            {
                return PluginUpdateResult.Failed("invalid-signature-encoding");
            }
            // The signature is checked over the digest just computed, not the published string, so
            // the signature binds the actual bytes received.
            if (!_verifySignature(hash, signature))
                return PluginUpdateResult.Failed("signature-invalid");

            // Everything below extracts and then replaces. Stage it in a private
            // directory and always clean up — whichever exit we take.
            var stagingDir = Path.Combine(
                Path.GetTempPath(),
                "InvoiceAI-update-" + Guid.NewGuid().ToString("N"));
            // The GUID suffix gives each attempt its own folder, so concurrent or leftover runs
            // cannot collide.
            Directory.CreateDirectory(stagingDir);

            try
            {
                var zipPath = Path.Combine(stagingDir, "release.zip");
                File.WriteAllBytes(zipPath, payload);

                // 4. Unzip safely and confirm the archive has the expected shape.
                var extractDir = Path.Combine(stagingDir, "extracted");
                try
                {
                    // An entry escaping the extraction root is raised as InvalidDataException, so
                    // it is reported as archive-invalid like a corrupt zip.
                    SafeExtractZip(zipPath, extractDir);
                }
                catch (InvalidDataException)
                {
                    return PluginUpdateResult.Failed("archive-invalid");
                }

                var payloadDir = Path.Combine(extractDir, "Plugins");
                foreach (var file in ExpectedFiles)
                {
                    // Every listed file must be present before any installed file is moved, so an
                    // incomplete archive never leaves a partial install.
                    if (!File.Exists(Path.Combine(payloadDir, file)))
                        return PluginUpdateResult.Failed("archive-missing-file:" + file);
                }

                // 5. Move the installed files aside, then copy the new ones in. Any
                //    failure restores the previous files.
                var backupDir = Path.Combine(pluginsDirectory, ".previous");
                var backedUp = new List<string>();
                foreach (var file in ExpectedFiles)
                {
                    var target = Path.Combine(pluginsDirectory, file);
                    var backup = Path.Combine(backupDir, file);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    // A file missing from the current install has nothing to back up; it is still
                    // copied in below.
                    if (!File.Exists(target))
                        continue;

                    try
                    {
                        // A backup left by an earlier update is overwritten, since File.Move
                        // refuses to replace an existing file.
                        if (File.Exists(backup))
                            File.Delete(backup);
                        File.Move(target, backup);
                        backedUp.Add(file);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // Files already moved are put back so the installed set is not left
                        // half-removed.
                        RestoreBackup(pluginsDirectory, backupDir, backedUp);
                        return PluginUpdateResult.Failed("file-in-use:" + file);
                    }
                }

                var copied = new List<string>();
                foreach (var file in ExpectedFiles)
                {
                    var target = Path.Combine(pluginsDirectory, file);
                    var source = Path.Combine(payloadDir, file);
                    try
                    {
                        File.Copy(source, target, true);
                        copied.Add(file);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // Newly copied files are deleted first so the restored backups can move
                        // into place; delete failures are ignored so restoring still runs.
                        foreach (var done in copied)
                        {
                            try { File.Delete(Path.Combine(pluginsDirectory, done)); }
                            catch { }
                        }
                        RestoreBackup(pluginsDirectory, backupDir, backedUp);
                        return PluginUpdateResult.Failed("file-in-use:" + file);
                    }
                }

                return PluginUpdateResult.Succeeded(status.LatestVersion, status.Changelog);
            }
            finally
            {
                // Cleanup failures are swallowed so they cannot mask the install result; the
                // backup folder under the plugins directory is kept.
                try { Directory.Delete(stagingDir, recursive: true); }
                catch { }
            }
        }

        // Moves each backed-up file back into place, as far as possible.
        private static void RestoreBackup(string pluginsDirectory, string backupDir, List<string> backedUp)
        {
            // Only files actually moved are restored; a file that did not exist before stays
            // absent after a rollback.
            foreach (var file in backedUp)
            {
                var target = Path.Combine(pluginsDirectory, file);
                var backup = Path.Combine(backupDir, file);
                try
                {
                    if (File.Exists(target))
                        File.Delete(target);
                    File.Move(backup, target);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Keep restoring the remaining files.
                }
            }
        }

        // Extracts the archive, refusing any entry whose path would land outside
        // the extraction directory.
        private static void SafeExtractZip(string zipPath, string extractDir)
        {
            // The trailing separator stops a sibling such as "extracted2" from passing the prefix
            // check against "extracted".
            var root = Path.GetFullPath(extractDir) + Path.DirectorySeparatorChar;
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    var destination = Path.GetFullPath(Path.Combine(extractDir, entry.FullName));
                    if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(
                            "archive entry escapes extraction directory: " + entry.FullName);

                    // An entry with an empty Name is a directory entry, such as "Plugins/", and
                    // has no content to write.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destination);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        entry.ExtractToFile(destination, true);
                    }
                }
            }
        }

        // Normalize to Major.Minor.Build so trailing ".Revision" noise doesn't break
        // the comparison.
        private static Version Normalize(Version v)
        {
            // Version reports an unset Minor or Build as -1; clamping to 0 makes 1.2 compare equal
            // to 1.2.0.
            return new Version(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0));
        }
    }
}
