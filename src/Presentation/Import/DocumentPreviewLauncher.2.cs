/*
 * Opens PDF bytes in the system's default viewer by writing them to a per-user temp folder under
 * InvoiceAI\preview and shell-executing the file. Each call first removes PDFs in that folder
 * whose last write is over 24 hours old. Empty or null content is rejected with a localized
 * message.
 */
using System;
using System.Diagnostics;
using System.IO;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.Import
{
    internal static class DocumentPreviewLauncher
    {
        public static void OpenPdf(byte[] content, string fileName)
        {
            if (content == null || content.Length == 0)
            {
                throw new ArgumentException(Strings.Get("History_PdfEmpty"), "content");
            }

            string root = Path.Combine(Path.GetTempPath(), "InvoiceAI", "preview");
            Directory.CreateDirectory(root);
            DeleteExpired(root);

            string baseName = Path.GetFileNameWithoutExtension(fileName);
            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = "invoice";
            }
            // The GUID suffix gives each preview a unique file, e.g. "scan.pdf" becomes "scan-<32
            // hex digits>.pdf", so an earlier preview still open is never overwritten.
            string targetPath = Path.Combine(root, baseName + "-" + Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(targetPath, content);
            Process.Start(new ProcessStartInfo
            {
                FileName = targetPath,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Files that are locked, for example still open in a viewer, or not deletable are skipped
        /// silently and retried on a later call.
        /// </summary>
        private static void DeleteExpired(string root)
        {
            foreach (string file in Directory.GetFiles(root, "*.pdf"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddHours(-24))
                    {
                        File.Delete(file);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
