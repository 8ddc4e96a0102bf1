/*
 * Registers the plugin's navigation group, holding an import tab and a settings tab, with the back
 * office host. The constructor applies the back office culture and starts license monitoring
 * before building the tab pages, then creates the menu group once and serves it on every request.
 * The host binds the adapter to a plugin through Activate, only for InvoiceAIPlugin instances.
 */
using Resto.BackApi.Core;
using Resto.BackApi.Core.Plugin;
using Resto.Framework.Plugin;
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
            BackOfficeCulture.Apply();
            LicenseMonitor.Start();

            // The second argument is the item id; the settings one matches the id
            // InvoiceSettingsTabPage reports.
            var importTab = new MenuItem(new InvoiceImportTabPage(), "InvoiceAI.InvoiceImportTab");
            var settingsTab = new MenuItem(new InvoiceSettingsTabPage(), "InvoiceAI.SettingsTab");

            _menuGroup = new MenuGroup(
                "Invoice AI",
                new BaseMenuItem[] { importTab, settingsTab },
                "InvoiceAI.RootGroup");
        }

        public bool IsSupportedPlugin(IPlugin plugin)
        {
            return plugin is InvoiceAIPlugin;
        }

        public void Activate(IPlugin plugin)
        {
            plugin.SetAdapter(this);
        }

        /// <summary>
        /// Nothing is released here; the menu group and license monitor stay as they are.
        /// </summary>
        public void Deactivate()
        {
        }

        public MenuGroup MenuGroup
        {
            get { return _menuGroup; }
        }
    }
}
