using System.Collections.Generic;

namespace InvoiceAI.Application.Workstation
{
    // Machine-level facts for a diagnostic snapshot: the .NET Framework
    // release, the Windows build, whether the session is remote, the display
    // DPI, the TLS protocols, whether a proxy is configured, and the languages
    // in use. A value that could not be read is left empty.
    public sealed class WorkstationEnvironment
    {
        // The .NET Framework 4.x release number, or `null` when unknown.
        public int? DotNetRelease { get; set; }

        // The Windows build number, or `null` when unknown.
        public int? WindowsBuild { get; set; }

        // The update revision of the Windows build, or `null` when unknown.
        public int? WindowsUbr { get; set; }

        // The Windows edition name, or `null` when unknown.
        public string WindowsKind { get; set; }

        // The bit width of the operating system and of the running process.
        public int? OsBits { get; set; }
        /// <summary>
        /// ProcessBits can differ from OsBits, for example 32 for a 32-bit process on 64-bit
        /// Windows.
        /// </summary>
        public int? ProcessBits { get; set; }

        // True when running inside a Remote Desktop session. `null` when the
        // session type cannot be read.
        public bool? RemoteSession { get; set; }

        // The display DPI, or `null` when not available.
        public int? ScreenDpi { get; set; }

        // The TLS protocols available for an outbound connection, or `null`
        // when they cannot be read.
        public IReadOnlyList<string> TlsProtocols { get; set; }

        // Whether a system web proxy is configured. `null` when the value
        // cannot be read.
        public bool? ProxyConfigured { get; set; }

        // The interface language and the locale Windows formats numbers and
        // dates in.
        public string SystemUiLanguage { get; set; }
        /// <summary>
        /// SystemLocale can differ from SystemUiLanguage, for example an English interface with
        /// numbers and dates formatted for another region.
        /// </summary>
        public string SystemLocale { get; set; }

        // The language the plugin's own messages are shown in.
        public string InterfaceLanguage { get; set; }

        // The version of the DevExpress library in use.
        public string DevExpressVersion { get; set; }

        // The size of the product catalogue.
        public CatalogSize Catalog { get; set; }
    }
}
