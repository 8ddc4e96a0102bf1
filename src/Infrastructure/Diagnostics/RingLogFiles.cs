/*
 * Names the two files of a two-generation log: the current file and a ".1" sibling holding the
 * previous generation, plus the byte limit at which the sink rotates. Both paths are worked out
 * again from the supplied function on each access.
 */
using System;

namespace InvoiceAI.Infrastructure.Diagnostics
{
    public sealed class RingLogFiles
    {
        public const int DefaultMaxFileBytes = 512 * 1024;

        private readonly Func<string> _currentPath;

        public RingLogFiles(Func<string> currentPath, int maxFileBytes = DefaultMaxFileBytes)
        {
            _currentPath = currentPath ?? throw new ArgumentNullException(nameof(currentPath));
            MaxFileBytes = maxFileBytes;
        }

        public int MaxFileBytes { get; }

        public string Current => _currentPath();

        public string Previous => _currentPath() + ".1";
    }
}
