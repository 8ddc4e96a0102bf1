/*
 * Settings tab descriptor. Each CreateControl call returns a new InvoiceSettingsControl, and the
 * page name and tab title come from localized strings.
 */
using System.Windows.Forms;
using InvoiceAI.Localization;
using InvoiceAI.Presentation.Shared;

namespace InvoiceAI.Presentation.Settings
{
    /// <summary>
    /// Вкладка настроек счёта.
    /// </summary>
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
            // A fixed, non-localized identifier, unlike the two titles, which depend on the
            // current language.
            return "InvoiceAI.SettingsTab";
        }

        public override string TabBaseName
        {
            get { return Strings.Get("Nav_SettingsTabTitle"); }
        }
    }
}
