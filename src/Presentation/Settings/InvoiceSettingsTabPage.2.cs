/*
 * Defines the settings tab for the back office navigation: a fresh InvoiceSettingsControl on each
 * CreateControl call, localized titles, and the fixed id "InvoiceAI.SettingsTab", matching the
 * menu item id used by the navigation adapter.
 */
using System.Windows.Forms;
using InvoiceAI.Presentation.Shared;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.Settings
{
    public sealed class InvoiceSettingsTabPage : TabPageBase
    {
        public override UserControl CreateControl()
        {
            return new InvoiceSettingsControl();
        }

        public override string GetTabPageName()
        {
            return Strings.Get("Nav_SettingsPageTitle");
        }

        public override string GetTabPageId()
        {
            return "InvoiceAI.SettingsTab";
        }

        public override string TabBaseName
        {
            get { return Strings.Get("Nav_SettingsTabTitle"); }
        }
    }
}
