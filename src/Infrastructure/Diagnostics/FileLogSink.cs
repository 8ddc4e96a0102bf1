/*
 * Appends formatted log entries to a two-generation pair of files. Each entry is first stamped,
 * scrubbed and capped in length, outside any lock. Then, under the lock, the sink creates the
 * folder, moves the current file into the previous slot if the entry would push it past the size
 * limit, and appends the entry. The file is opened with ReadWrite and Delete sharing, so a reader
 * can open it while it is being written or rotated.
 */
using System;
using System.IO;
using System.Text;
using InvoiceAI.Application.Diagnostics;

namespace InvoiceAI.Infrastructure.Diagnostics
{
    public sealed class FileLogSink : ILogSink
    {
        /// <summary>
        /// The cap applies after scrubbing, so masked values count toward it; the " [cut]" marker
        /// and newline come on top.
        /// </summary>
        public const int MaxEntryChars = 8192;

        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        private readonly RingLogFiles _files;
        private readonly Func<DateTimeOffset> _clock;
        private readonly object _gate = new object();

        public FileLogSink(RingLogFiles files, Func<DateTimeOffset> clock = null)
        {
            _files = files ?? throw new ArgumentNullException(nameof(files));
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        public void Write(LogLevel level, string component, string message, Exception exception)
        {
            var line = Format(_clock(), level, component, message, exception);
            var bytes = Utf8.GetBytes(line);

            // Rotation and append run as one step per instance, so two threads cannot both rotate
            // the same full file.
            lock (_gate)
            {
                var current = _files.Current;
                Directory.CreateDirectory(Path.GetDirectoryName(current));
                // The limit is checked against the encoded byte count, not the character count, so
                // multi-byte characters are counted in full.
                RotateIfFull(current, bytes.Length);

                using (var stream = new FileStream(current, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        private static string Format(DateTimeOffset at, LogLevel level, string component, string message, Exception exception)
        {
            // Produces a UTC timestamp with milliseconds and a Z suffix, then a level letter; for
            // example, a Warning from component "Report" reads "... [W] Report: message".
            var text = at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") + " [" + Letter(level) + "] " + component + ": " + message;

            if (exception != null)
            {
                text += Environment.NewLine + exception;
            }

            // The exception text is appended before scrubbing, so secrets in exception messages
            // and stack traces are masked too.
            text = LogScrubber.Scrub(text);
            if (text.Length > MaxEntryChars)
            {
                text = text.Substring(0, MaxEntryChars) + " [cut]";
            }

            return text + Environment.NewLine;
        }

        private static char Letter(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Warning: return 'W';
                case LogLevel.Error: return 'E';
                // Every level other than Warning and Error, including values not named here, is
                // written as 'I'.
                default: return 'I';
            }
        }

        private void RotateIfFull(string path, int incoming)
        {
            var info = new FileInfo(path);
            // Example with the default limit of 524288 bytes: a 524000-byte file plus a 300-byte
            // entry gives 524300, so the file is rotated; a missing file is never rotated.
            if (!info.Exists || info.Length + incoming <= _files.MaxFileBytes)
            {
                return;
            }

            var previous = _files.Previous;
            // Only one earlier generation is kept, so the older previous file is deleted before
            // the current file takes its name.
            if (File.Exists(previous))
            {
                File.Delete(previous);
            }
            File.Move(path, previous);
        }
    }
}
