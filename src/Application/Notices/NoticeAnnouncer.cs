using System.Collections.Generic;
using System.Linq;

namespace InvoiceAI.Application.Notices
{
    /// <summary>
    /// Remembers which notices have already been shown: a notice about an
    /// expiring paid period must appear once, not on every import.
    ///
    /// A notice that changed its id is shown again — that is the point.
    /// </summary>
    internal sealed class NoticeAnnouncer
    {
        readonly HashSet<string> _announced = new HashSet<string>();

        /// <summary>Returns the notices not shown yet and remembers them.</summary>
        public PluginNotice[] TakeUnannounced(IEnumerable<PluginNotice> notices)
        {
            // HashSet.Add is false for an id already seen, so a duplicate in the same batch is
            // also taken once. ToArray records the ids at once. The memory lasts only as long as
            // this instance.
            return notices.Where(notice => _announced.Add(notice.Id)).ToArray();
        }

        public static string Compose(IEnumerable<PluginNotice> notices)
        {
            return string.Join("\n\n", notices.Select(notice => notice.Text));
        }
    }
}
