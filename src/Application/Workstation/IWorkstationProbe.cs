/*
 * Abstracts every machine read behind the environment report: registry values, OS and process
 * bitness, remote session, screen DPI, security protocol flags, culture names, a library version
 * and the last catalog size.
 */
using Microsoft.Win32;

namespace InvoiceAI.Application.Workstation
{
    /// <summary>Reads the facts about this workstation that the environment report carries.</summary>
    public interface IWorkstationProbe
    {
        object ReadRegistryValue(RegistryHive hive, string subKey, string valueName);
        bool Is64BitOperatingSystem();
        bool Is64BitProcess();
        bool IsRemoteSession();
        int PrimaryScreenDpi();
        int SecurityProtocolFlags();
        string InstalledUiCultureName();
        string RegionalFormatName();
        string CurrentUiCultureName();
        string DevExpressVersion();
        CatalogSize LastCatalogLoad();
    }
}
