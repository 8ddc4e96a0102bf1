/*
 * Reports the operating system version and UI culture, reading both through one workstation probe.
 * The OS version comes from a collector built on that same probe. If the collector returns null or
 * throws, a warning is logged and the runtime's Environment.OSVersion string is used instead, so
 * the property always yields text.
 */
using System;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Application.ProblemReports;
using InvoiceAI.Application.Workstation;
using InvoiceAI.Infrastructure.Workstation;

namespace InvoiceAI.Infrastructure.Diagnostics
{
    public sealed class DesktopEnvironmentInfo : IEnvironmentInfo
    {
        private readonly IWorkstationProbe _probe;
        private readonly WorkstationEnvironmentCollector _collector;

        /// <summary>
        /// Uses the shared system probe, so callers need no setup.
        /// </summary>
        public DesktopEnvironmentInfo() : this(SystemWorkstationProbe.Instance)
        {
        }

        public DesktopEnvironmentInfo(IWorkstationProbe probe)
        {
            _probe = probe ?? throw new ArgumentNullException(nameof(probe));
            _collector = new WorkstationEnvironmentCollector(probe);
        }

        public string OsVersion => ReadWindowsVersion();

        public string Culture => _probe.CurrentUiCultureName();

        private string ReadWindowsVersion()
        {
            try
            {
                var described = _collector.WindowsDescription();
                if (described != null)
                {
                    return described;
                }
            }
            catch (Exception error)
            {
                AppLog.Warn("Report", "the Windows version could not be read", error);
            }

            // Reached when the collector gave null or threw.
            return Environment.OSVersion.VersionString;
        }
    }
}
