/*
 * Hooks the module into the host's navigation bar. Construction installs diagnostics, applies the
 * culture and starts license monitoring, and only then builds the import and settings pages, which
 * appear as the two items of one menu group. The adapter binds only to InvoiceAIPlugin and
 * registers itself with it on activation.
 */
using System.Drawing;

using Resto.BackApi.Core;
using Resto.BackApi.Core.Plugin;
using Resto.Framework.Plugin;

using InvoiceAI.Infrastructure.Diagnostics;
using InvoiceAI.Infrastructure.Licensing;
using InvoiceAI.Localization;
using InvoiceAI.Presentation.Import;
using InvoiceAI.Presentation.Settings;

namespace InvoiceAI.Presentation.Navigation
{
    public sealed class InvoiceNavAdapter : IPluginAdapter, INavBarPluginAdapter
    {
        private readonly MenuGroup _menuGroup;

        public InvoiceNavAdapter()
        {
            PluginDiagnostics.Install();
            BackOfficeCulture.Apply();
            LicenseMonitor.Start();
            var importPage = new InvoiceImportTabPage();
            var settingsPage = new InvoiceSettingsTabPage();

            // The string identifiers name the two items and the group; the group gets no color.
            var importItem = new MenuItem(importPage, "InvoiceAI.InvoiceImportTab");
            var settingsItem = new MenuItem(settingsPage, "InvoiceAI.SettingsTab");
            _menuGroup = new MenuGroup("Invoice AI", new BaseMenuItem[] { importItem, settingsItem }, "InvoiceAI.RootGroup", default(Color?));
        }

        public bool IsSupportedPlugin(IPlugin plugin)
        {
            return plugin is InvoiceAIPlugin;
        }

        public void Activate(IPlugin plugin)
        {
            plugin.SetAdapter(this);
        }

        public void Deactivate()
        {
        }

        public MenuGroup MenuGroup => _menuGroup;
    }
}
