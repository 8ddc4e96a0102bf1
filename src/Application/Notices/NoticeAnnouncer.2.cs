/*
 * Hands out each notice Id once per instance and joins notice texts, separated by blank lines,
 * into one message.
 */
using System.Collections.Generic;
using System.Linq;

namespace InvoiceAI.Application.Notices
{
    // Помнит уже показанные уведомления, чтобы каждое выводилось один раз.
    internal sealed class NoticeAnnouncer
    {
        private readonly HashSet<string> _announced = new HashSet<string>();

        public PluginNotice[] TakeUnannounced(IEnumerable<PluginNotice> notices)
        {
            // Add returns false for a known Id, which drops repeats even within one batch; ToArray
            // marks the Ids at once.
            return notices.Where(notice => _announced.Add(notice.Id)).ToArray();
        }

        public static string Compose(IEnumerable<PluginNotice> notices)
        {
            return string.Join("\n\n", notices.Select(notice => notice.Text));
        }
    }
}
