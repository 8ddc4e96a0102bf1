using System;
using System.Globalization;
using System.IO;

namespace InvoiceAI.Infrastructure.Storage
{
    // Renames a stored file or folder in place under a timestamped suffix, so
    // the data stays recoverable from the local storage.
    internal static class UnreadableStorage
    {
        public static string SetAside(string path, DateTime utcNow)
        {
            // The suffix has one-second resolution. A second set-aside of the same path within
            // that second targets the same name, and Move throws because the target exists.
            var parked = path + ".unreadable-" + utcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            if (Directory.Exists(path))
            {
                Directory.Move(path, parked);
            }
            else
            {
                File.Move(path, parked);
            }

            return parked;
        }
    }
}
