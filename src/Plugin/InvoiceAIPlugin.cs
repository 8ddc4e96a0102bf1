using Resto.Framework.Plugin;

namespace InvoiceAI
{
    /// <summary>
    /// The plug-in object the back office loads. It keeps the adapter that activates it; the
    /// adapter (InvoiceAI.Adapter) builds the navigation and the tabs.
    /// </summary>
    public sealed class InvoiceAIPlugin : IPlugin
    {
        public IPluginAdapter Adapter { get; private set; }

        public void SetAdapter(IPluginAdapter adapter)
        {
            Adapter = adapter;
        }
    }
}
