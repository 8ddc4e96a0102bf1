/*
 * Builds a scrubbed snapshot of both log generations for problem reports. It reads the previous
 * file before the current one, so the text reads oldest first. Each file is opened with sharing
 * that tolerates a writer appending or rotating at the same time. The combined text is scrubbed
 * again, then counted by newlines and by UTF-8 bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using InvoiceAI.Application.ProblemReports;

namespace InvoiceAI.Infrastructure.Diagnostics
{
    public sealed class RingLogReader : ILogSource
    {
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        private readonly RingLogFiles _files;

        public RingLogReader(RingLogFiles files)
        {
            _files = files ?? throw new ArgumentNullException(nameof(files));
        }

        public LogSnapshot Read()
        {
            var text = ReadFile(_files.Previous) + ReadFile(_files.Current);

            // Both files are missing or empty, so scrubbing and counting are skipped.
            if (text.Length == 0)
            {
                return LogSnapshot.Empty;
            }

            text = LogScrubber.Scrub(text);

            return new LogSnapshot(text, CountLines(text), Utf8.GetByteCount(text));
        }

        private static string ReadFile(string path)
        {
            if (!File.Exists(path))
            {
                return "";
            }

            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Utf8))
            {
                var text = reader.ReadToEnd();
                // A non-empty file that ends mid-line gets a newline, so the last line of the
                // previous file is not joined to the first line of the current one.
                return text.Length == 0 || text.EndsWith("\n") ? text : text + Environment.NewLine;
            }
        }

        private static int CountLines(string text)
        {
            // Each non-empty file's text ends with a newline, so this count equals the number of
            // lines.
            return text.Count(ch => ch == '\n');
        }
    }
}
