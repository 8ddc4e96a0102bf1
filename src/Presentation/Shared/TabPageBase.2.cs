/*
 * Implements ITabPage with fixed, do-nothing defaults, so a derived page supplies only its
 * control, name, id and base name. LoadData is the one overridable hook and returns true by
 * default.
 */
using System.Windows.Forms;
using Resto.BackApi.Core;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.Shared
{
    public abstract class TabPageBase : ITabPage
    {
        public abstract UserControl CreateControl();
        public abstract string GetTabPageName();
        public abstract string GetTabPageId();
        public string GetTabPageHelpId() { return ""; }
        public abstract string TabBaseName { get; }
        public void Focused(UserControl control, bool closing) {}
        public void LostFocus(UserControl control) {}
        public bool Closed(UserControl control) { return true; }
        public int? TabHelpIndex => null;

        public virtual bool LoadData(UserControl control)
        {
            return true;
        }
    }
}
