namespace InvoiceAI.Infrastructure.Update
{
    // The outcome of a plugin install attempt. Success means the DLLs were copied;
    // Failed carries the reason.
    public sealed class PluginUpdateResult
    {
        public bool Success;
        public string Version;
        public string Changelog;
        public string ErrorMessage;

        /// <summary>
        /// Version and Changelog come from the status that was checked, not from the files actually
        /// installed.
        /// </summary>
        public static PluginUpdateResult Succeeded(string version, string changelog)
        {
            return new PluginUpdateResult
            {
                Success = true,
                Version = version,
                Changelog = changelog
            };
        }

        /// <summary>
        /// ErrorMessage is a short code, such as "checksum-mismatch" or "file-in-use:" followed by
        /// a relative path, not user-facing text.
        /// </summary>
        public static PluginUpdateResult Failed(string errorMessage)
        {
            return new PluginUpdateResult
            {
                Success = false,
                ErrorMessage = errorMessage
            };
        }
    }
}
