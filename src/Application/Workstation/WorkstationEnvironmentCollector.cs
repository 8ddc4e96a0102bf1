/*
 * Builds a WorkstationEnvironment snapshot by asking an injected probe for registry values and
 * machine facts. Raw registry reads pass through Registry, which wraps them in Guard, then through
 * Number or Text to turn an untyped object into an int or a trimmed string, and Positive or
 * NotNegative then drop values out of range. Each field in Collect is read on its own, so one
 * failing probe leaves only that field unset. WindowsDescription reads the same Windows key
 * separately and does not go through Guard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace InvoiceAI.Application.Workstation
{
    /// <summary>Reads the workstation's own fields — the .NET release, Windows,
    /// the address width, the terminal session, the screen, the TLS settings,
    /// the proxy, the system language, the interface language and the versions.
    /// It asks only registries that never leave the machine; a field that cannot
    /// be read is left unset and nothing is guessed.</summary>
    [SuppressMessage("Design", "CA1031", Justification = "Every read below is best effort: a field whose probe refuses is left unset, and the ones that worked are still carried.")]
    public sealed class WorkstationEnvironmentCollector
    {
        const string DotNetKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        const string WindowsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        const string ProductOptionsKey = @"SYSTEM\CurrentControlSet\Control\ProductOptions";
        const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        // The protocol bits the probe reports, by name.
        static readonly KeyValuePair<int, string>[] TlsFlags =
        {
            new KeyValuePair<int, string>(0x30, "Ssl3"),
            new KeyValuePair<int, string>(0xC0, "Tls10"),
            new KeyValuePair<int, string>(0x300, "Tls11"),
            new KeyValuePair<int, string>(0xC00, "Tls12"),
            new KeyValuePair<int, string>(0x3000, "Tls13"),
        };

        readonly IWorkstationProbe _probe;

        public WorkstationEnvironmentCollector(IWorkstationProbe probe)
        {
            _probe = probe ?? throw new ArgumentNullException(nameof(probe));
        }

        /// <summary>
        /// Any single property that throws or reads oddly becomes null without affecting its
        /// neighbours.
        /// </summary>
        public WorkstationEnvironment Collect()
        {
            return new WorkstationEnvironment
            {
                DotNetRelease = Positive(Number(Registry(RegistryHive.LocalMachine, DotNetKey, "Release"))),
                WindowsBuild = Positive(Number(Registry(RegistryHive.LocalMachine, WindowsKey, "CurrentBuild"))),
                WindowsUbr = NotNegative(Number(Registry(RegistryHive.LocalMachine, WindowsKey, "UBR"))),
                WindowsKind = WindowsKind(),
                OsBits = Guard(() => (int?)(_probe.Is64BitOperatingSystem() ? 64 : 32)),
                ProcessBits = Guard(() => (int?)(_probe.Is64BitProcess() ? 64 : 32)),
                RemoteSession = Guard(() => (bool?)_probe.IsRemoteSession()),
                ScreenDpi = Positive(Guard(() => (int?)_probe.PrimaryScreenDpi())),
                TlsProtocols = Guard(() => TlsNames(_probe.SecurityProtocolFlags())),
                ProxyConfigured = ProxyConfigured(),
                SystemUiLanguage = Text(Guard(() => _probe.InstalledUiCultureName())),
                SystemLocale = Text(Guard(() => _probe.RegionalFormatName())),
                InterfaceLanguage = Text(Guard(() => _probe.CurrentUiCultureName())),
                DevExpressVersion = Text(Guard(() => _probe.DevExpressVersion())),
                Catalog = Guard(() => _probe.LastCatalogLoad()),
            };
        }

        /// <summary>Windows by its own registry name — "Windows 10 Pro" — beside
        /// the build; null when unread.</summary>
        public string WindowsDescription()
        {
            // These two reads are not wrapped in Guard, so an exception from the probe reaches the
            // caller of WindowsDescription.
            var name = Text(_probe.ReadRegistryValue(RegistryHive.LocalMachine, WindowsKey, "ProductName"));
            var build = Text(_probe.ReadRegistryValue(RegistryHive.LocalMachine, WindowsKey, "CurrentBuild"));
            // A build without a name gives null. A name without a build is returned bare, e.g.
            // "Windows 10 Pro".
            if (name == null) return null;
            return build == null ? name : name + " (build " + build + ")";
        }

        string WindowsKind()
        {
            // The value is lowered before matching, so "WinNT" and "winnt" both give "client". A
            // missing, non-string or unknown value gives null.
            switch (Text(Registry(RegistryHive.LocalMachine, ProductOptionsKey, "ProductType"))?.ToLowerInvariant())
            {
                case "winnt": return "client";
                case "servernt":
                case "lanmannt": return "server";
                default: return null;
            }
        }

        bool? ProxyConfigured()
        {
            try
            {
                // Only a ProxyEnable of exactly 1 counts as enabled. A string "1" also qualifies,
                // because Number parses it.
                var enabled = Number(_probe.ReadRegistryValue(RegistryHive.CurrentUser, InternetSettingsKey, "ProxyEnable")) == 1;
                var server = Text(_probe.ReadRegistryValue(RegistryHive.CurrentUser, InternetSettingsKey, "ProxyServer"));
                var script = Text(_probe.ReadRegistryValue(RegistryHive.CurrentUser, InternetSettingsKey, "AutoConfigURL"));
                // An auto-config script alone is enough. For example, ProxyEnable 0 with
                // AutoConfigURL set gives true, while enabled with no server gives false.
                return (enabled && server != null) || script != null;
            }
            catch (Exception)
            {
                // An unreadable setting reports unknown, not "no proxy".
                return null;
            }
        }

        static IReadOnlyList<string> TlsNames(int flags)
        {
            // A zero flag set reports "SystemDefault" and is not treated as nothing enabled.
            if (flags == 0) return new[] { "SystemDefault" };
            // A name is reported only when every bit of its mask is set in flags.
            var names = TlsFlags.Where(flag => (flags & flag.Key) == flag.Key).Select(flag => flag.Value).ToList();
            // Non-zero flags that fully match no mask give null rather than an empty list.
            return names.Count == 0 ? null : names;
        }

        object Registry(RegistryHive hive, string subKey, string valueName)
        {
            return Guard(() => _probe.ReadRegistryValue(hive, subKey, valueName));
        }

        static int? Number(object value)
        {
            // Any other boxed type, such as a long, gives null.
            if (value is int number) return number;
            return value is string text && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? (int?)parsed
                : null;
        }

        /// <summary>A probe that answers zero or a negative has the value wrong,
        /// and an unset field is what "could not read" means.</summary>
        static int? Positive(int? value)
        {
            // A null input compares false here and stays null.
            return value > 0 ? value : null;
        }

        static int? NotNegative(int? value)
        {
            // Unlike Positive, zero is kept, so a UBR of 0 is reported as 0.
            return value >= 0 ? value : null;
        }

        static string Text(object value)
        {
            // A non-string value yields null, and text that is only whitespace is treated the same
            // as missing.
            var text = (value as string)?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        static T Guard<T>(Func<T> read)
        {
            try
            {
                return read();
            }
            catch (Exception)
            {
                // The failure becomes null for the nullable and reference types used in Collect,
                // so a probe that throws reads as "unset".
                return default(T);
            }
        }
    }
}
