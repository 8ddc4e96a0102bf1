/*
 * Appends one-line records of supplier-creation outcomes to a log file in plugin storage, each
 * prefixed with an ISO 8601 round-trip timestamp. A success records the route and the new supplier
 * id. A failure records the route and the error message flattened onto one line. Both add any
 * skipped routes as a comma-separated list. Every exception raised while writing is swallowed, so
 * auditing never interrupts the caller.
 */
using System;
using System.Linq;
using InvoiceAI.Application.Importing;
using InvoiceAI.Infrastructure.Storage;

namespace InvoiceAI.Infrastructure.Diagnostics
{
    internal sealed class FileSupplierCreationAudit : ISupplierCreationAudit
    {
        private readonly Func<string> _path;
        private readonly Func<DateTimeOffset> _clock;

        /// <summary>
        /// The path is resolved again on each append, and times are taken in UTC.
        /// </summary>
        public FileSupplierCreationAudit() : this(() => PluginStoragePath.Resolve("supplier-creation.log"), () => DateTimeOffset.UtcNow)
        {
        }

        public FileSupplierCreationAudit(Func<string> path, Func<DateTimeOffset> clock)
        {
            _path = path;
            _clock = clock;
        }

        public void Created(SupplierCreationResult result)
        {
            Append($"created route={result.Route} supplierId={result.Supplier.Id}{FormatSkipped(result.Skipped)}");
        }

        public void Failed(SupplierCreationRouteKind route, System.Collections.Generic.IReadOnlyList<SkippedRoute> skipped, Exception error)
        {
            // CR and LF become spaces so one record stays on one line; a null message becomes
            // empty.
            var message = (error.Message ?? "").Replace('\r', ' ').Replace('\n', ' ');
            Append($"failed route={route} error=\"{message}\"{FormatSkipped(skipped)}");
        }

        private static string FormatSkipped(System.Collections.Generic.IReadOnlyList<SkippedRoute> skipped)
        {
            // A null or empty list adds nothing, so the record ends right after the route or
            // error.
            return skipped != null && skipped.Count > 0 ? " skipped=" + string.Join(",", skipped.Select(item => item.ToString())) : "";
        }

        private void Append(string line)
        {
            try
            {
                var path = _path();
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                // The "O" format keeps the full offset and fractional seconds, so records sort and
                // parse unambiguously.
                System.IO.File.AppendAllText(path, $"{_clock():O} {line}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}
