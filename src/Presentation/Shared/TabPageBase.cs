/*
 * Base for the extension's tabs. Subclasses supply the control, the name, the id and the base
 * name. The rest of ITabPage gets fixed defaults: an empty help id, no help index, loading that
 * reports success unless overridden, closing that is always allowed, and focus callbacks that do
 * nothing.
 */
using System.Windows.Forms;
using Resto.BackApi.Core;

namespace InvoiceAI.Presentation.Shared
{
    /// <summary>
    /// Общий код всех вкладок расширения
    /// </summary>
    public abstract class TabPageBase : ITabPage
    {
        public abstract UserControl CreateControl();
        public abstract string GetTabPageName();
        public abstract string GetTabPageId();

        public string GetTabPageHelpId() { return ""; }

        public virtual bool LoadData(UserControl control) { return true; }
        public void Focused(UserControl control, bool closing) { }
        public void LostFocus(UserControl control) { }
        public bool Closed(UserControl control) { return true; }
        public int? TabHelpIndex => null;
        public abstract string TabBaseName { get; }
    }
}
