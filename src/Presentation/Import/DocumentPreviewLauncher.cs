/*
 * Writes PDF bytes to a preview folder under the system temporary path and hands the file to the
 * program the shell associates with .pdf, clearing stale previews from that folder before each
 * write.
 */
using System;
using System.Diagnostics;
using System.IO;

using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.Import
{
    /// <summary>
    /// Открывает PDF во внешней программе просмотра. Временные файлы не удаляются сразу после открытия:
    /// при каждом следующем открытии удаляются те, что старше суток.
    /// </summary>
    internal static class DocumentPreviewLauncher
    {
        public static void OpenPdf(byte[] content, string fileName)
        {
            if (content == null || content.Length == 0)
                throw new ArgumentException(Strings.Get("History_PdfEmpty"), "content");
            string root = Path.Combine(Path.GetTempPath(), "InvoiceAI", "preview");
            Directory.CreateDirectory(root);
            DeleteExpired(root);
            string baseName = Path.GetFileNameWithoutExtension(fileName);
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "invoice";
            // A GUID in "N" form gives every open its own file, so opening the same document twice
            // never overwrites a copy a viewer may still hold.
            string path = Path.Combine(root, baseName + "-" + Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(path, content);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        private static void DeleteExpired(string root)
        {
            DateTime oldest = DateTime.UtcNow.AddHours(-24);
            foreach (string path in Directory.GetFiles(root, "*.pdf"))
            {
                // A file that is locked or cannot be deleted is skipped and tried again on a later
                // open.
                try
                {
                    if (File.GetLastWriteTimeUtc(path) < oldest)
                        File.Delete(path);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
