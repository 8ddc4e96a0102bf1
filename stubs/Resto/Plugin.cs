// Stand-in for the host SDK's plug-in contract: Resto.BackApi.Core (tab pages), Resto.BackApi.Core.Plugin (navigation menu), Resto.Framework.Plugin and Resto.BackApi.Core.RestApi (session).
using System.Drawing;
using System.Windows.Forms;

namespace Resto.BackApi.Core
{
    /// <summary>A tab page the host shows; every member is called by the host.</summary>
    public interface ITabPage
    {
        UserControl CreateControl();

        bool LoadData(UserControl control);

        string GetTabPageName();

        string GetTabPageId();

        string GetTabPageHelpId();

        string TabBaseName { get; }

        int? TabHelpIndex { get; }

        void Focused(UserControl control, bool closing);

        void LostFocus(UserControl control);

        bool Closed(UserControl control);
    }
}

namespace Resto.BackApi.Core.Plugin
{
    public abstract class BaseMenuItem
    {
    }

    public class MenuItem : BaseMenuItem
    {
        public MenuItem(ITabPage page, string id)
        {
            Page = page;
            Id = id;
        }

        public ITabPage Page { get; }
        public string Id { get; }
    }

    public class MenuGroup
    {
        public MenuGroup(string caption, BaseMenuItem[] items, string id, Color? color = null)
        {
            Caption = caption;
            Items = items ?? new BaseMenuItem[0];
            Id = id;
            Color = color;
        }

        public string Caption { get; }
        public BaseMenuItem[] Items { get; }
        public string Id { get; }
        public Color? Color { get; }
    }

    public interface INavBarPluginAdapter
    {
        MenuGroup MenuGroup { get; }
    }
}

namespace Resto.Framework.Plugin
{
    public interface IPlugin
    {
        void SetAdapter(IPluginAdapter adapter);
    }

    public interface IPluginAdapter
    {
        bool IsSupportedPlugin(IPlugin plugin);

        void Activate(IPlugin plugin);

        void Deactivate();
    }
}

namespace Resto.BackApi.Core.RestApi
{
    public class RestApiClient
    {
        /// <summary>The open session's server and user; the host sets it, the plug-in reads it by reflection.</summary>
        public static object CurrentSessionAuthData { get; set; }
    }

    public class SessionAuthData
    {
        public string ServerUrl { get; set; }
        public string Login { get; set; }
        public string PasswordSha1Hash { get; set; }
    }
}
