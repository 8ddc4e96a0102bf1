/*
 * Immutable notice: Id drives de-duplication, Severity drives ordering, and Text is what the user
 * sees.
 */
namespace InvoiceAI.Application.Notices
{
    internal sealed class PluginNotice
    {
        public PluginNotice(string id, NoticeSeverity severity, string text)
        {
            Id = id;
            Severity = severity;
            Text = text;
        }

        public string Id { get; }

        public NoticeSeverity Severity { get; }

        public string Text { get; }
    }
}
