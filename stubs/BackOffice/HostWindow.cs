// Stand-in for the back-office host program's main window: the plug-in's menu group as tabs.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Resto.BackApi.Core;
using Resto.BackApi.Core.Plugin;
using MenuItem = Resto.BackApi.Core.Plugin.MenuItem;

namespace BackOffice
{
    /// <summary>
    /// One tab per menu item. A page's control is created when its tab is first shown, and the
    /// page loads its data each time the tab is selected; on close each page is told and its
    /// control disposed.
    /// </summary>
    internal sealed class HostWindow : Form
    {
        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly Dictionary<TabPage, ITabPage> _pages = new Dictionary<TabPage, ITabPage>();
        private readonly Dictionary<TabPage, UserControl> _controls = new Dictionary<TabPage, UserControl>();
        private TabPage _current;

        public HostWindow(MenuGroup group)
        {
            Text = "Back office — " + group.Caption;
            Width = 1400;
            Height = 860;
            StartPosition = FormStartPosition.CenterScreen;
            foreach (var item in group.Items.OfType<MenuItem>())
            {
                var tab = new TabPage(item.Page.GetTabPageName()) { Name = item.Page.GetTabPageId() };
                _pages[tab] = item.Page;
                _tabs.TabPages.Add(tab);
            }
            Controls.Add(_tabs);
            _tabs.SelectedIndexChanged += (s, e) => ShowSelected();
            Shown += (s, e) => ShowSelected();
            FormClosing += (s, e) => ClosePages();
        }

        private void ShowSelected()
        {
            if (_current != null && _controls.TryGetValue(_current, out var previous))
                _pages[_current].LostFocus(previous);
            _current = _tabs.SelectedTab;
            if (_current == null) return;
            var page = _pages[_current];
            if (!_controls.TryGetValue(_current, out var control))
            {
                control = page.CreateControl();
                control.Dock = DockStyle.Fill;
                _current.Controls.Add(control);
                _controls[_current] = control;
            }
            page.LoadData(control);
            page.Focused(control, false);
        }

        private void ClosePages()
        {
            foreach (var entry in _controls.ToList())
            {
                var page = _pages[entry.Key];
                page.Focused(entry.Value, true);
                if (page.Closed(entry.Value)) entry.Value.Dispose();
            }
            _controls.Clear();
        }
    }
}
