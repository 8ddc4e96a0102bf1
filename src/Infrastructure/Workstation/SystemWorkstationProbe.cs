/*
 * Reads facts about the Windows workstation for the environment collector: registry values from
 * the 64-bit view, OS and process bitness, remote-session status, primary screen DPI, TLS protocol
 * flags, culture and regional format names, the DevExpress assembly version and the last catalog
 * load size. Most members read one platform value directly. DPI first asks shcore for the
 * effective per-monitor value and falls back to GDI.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using InvoiceAI.Application.Workstation;
using Microsoft.Win32;

namespace InvoiceAI.Infrastructure.Workstation
{
    internal sealed class SystemWorkstationProbe : IWorkstationProbe
    {
        public static readonly SystemWorkstationProbe Instance = new SystemWorkstationProbe();

        private const uint MonitorDefaultToPrimary = 1;
        private const int EffectiveDpi = 0;
        private const int LocaleNameMaxLength = 85;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetUserDefaultLocaleName(StringBuilder localeName, int bufferLength);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(Point point, uint flags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);

        public object ReadRegistryValue(RegistryHive hive, string subKey, string valueName)
        {
            // The 64-bit view is used even from a 32-bit process; a missing subkey or value yields
            // null.
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(subKey);
            return key?.GetValue(valueName);
        }

        public bool Is64BitOperatingSystem() => Environment.Is64BitOperatingSystem;

        public bool Is64BitProcess() => Environment.Is64BitProcess;

        public bool IsRemoteSession() => SystemInformation.TerminalServerSession;

        public int PrimaryScreenDpi()
        {
            var dpi = MonitorDpi();
            if (dpi != null)
                return dpi.Value;

            // Fallback when the per-monitor query fails: a Graphics for the desktop (zero window
            // handle) gives the system DPI, for example 96 at 100% scaling, rounded to an int.
            using var graphics = Graphics.FromHwnd(IntPtr.Zero);
            return (int)Math.Round(graphics.DpiX);
        }

        public int SecurityProtocolFlags() => (int)ServicePointManager.SecurityProtocol;

        public string InstalledUiCultureName() => CultureInfo.InstalledUICulture.Name;

        public string RegionalFormatName()
        {
            var name = new StringBuilder(LocaleNameMaxLength);
            // The API returns the name length including its terminator, or 0 on failure, which
            // maps to null.
            var length = GetUserDefaultLocaleName(name, name.Capacity);
            return length > 0 ? name.ToString() : null;
        }

        public string CurrentUiCultureName() => CultureInfo.CurrentUICulture.Name;

        public string DevExpressVersion()
            => typeof(BaseEdit).Assembly.GetName().Version.ToString();

        public CatalogSize LastCatalogLoad()
            => CatalogSizeTracker.Shared.Latest;

        private static int? MonitorDpi()
        {
            try
            {
                // The point (0,0) lies on the primary monitor, and the flag falls back to the
                // primary monitor if no monitor contains it.
                var monitor = MonitorFromPoint(new Point(0, 0), MonitorDefaultToPrimary);
                // A non-zero HRESULT gives null; only the horizontal DPI is returned.
                return GetDpiForMonitor(monitor, EffectiveDpi, out var dpiX, out _) == 0
                    ? (int)dpiX
                    : (int?)null;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // Reached when shcore.dll or its export cannot be loaded; any other exception
                // still propagates.
                return null;
            }
        }
    }
}
