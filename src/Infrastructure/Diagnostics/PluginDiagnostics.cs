/*
 * Routes the application log to a rotating plugin.log in plugin storage and hands out readers over
 * the same files. Both share one static RingLogFiles, so a reader sees the paths the sink writes
 * to.
 */
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Application.ProblemReports;
using InvoiceAI.Infrastructure.Storage;

namespace InvoiceAI.Infrastructure.Diagnostics
{
    internal static class PluginDiagnostics
    {
        private static readonly RingLogFiles Files = new RingLogFiles(() => PluginStoragePath.Resolve("plugin.log"));

        public static void Install()
        {
            AppLog.UseSink(new FileLogSink(Files));
        }

        public static ILogSource LogSource()
        {
            return new RingLogReader(Files);
        }
    }
}
