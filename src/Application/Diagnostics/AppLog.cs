using System;

namespace InvoiceAI.Application.Diagnostics
{
    /// <summary>
    /// Severity of a log record.
    /// </summary>
    public enum LogLevel
    {
        Info,
        Warning,
        Error,
    }

    /// <summary>
    /// Destination for log records.
    /// </summary>
    /// <remarks>
    /// Defined in the application layer so the hosting assembly supplies the implementation
    /// without this layer referencing it.
    /// </remarks>
    public interface ILogSink
    {
        void Write(LogLevel level, string component, string message, Exception exception);
    }

    /// <summary>
    /// Process-wide logging seam for the application layer.
    /// </summary>
    /// <remarks>
    /// Production code logs without saying where the records go; the host assembly installs
    /// a sink once at start-up through <see cref="UseSink"/>. Until then records are dropped,
    /// so the layer is usable without a host — in tests, in tools, anywhere.
    /// </remarks>
    public static class AppLog
    {
        /// <summary>
        /// Starting with a do-nothing sink means Write never has to test for null.
        /// </summary>
        private sealed class NullSink : ILogSink
        {
            public void Write(LogLevel level, string component, string message, Exception exception)
            {
            }
        }

        /// <summary>
        /// Volatile, so a sink installed on one thread is seen by the others without a lock.
        /// </summary>
        private static volatile ILogSink _sink = new NullSink();

        /// <summary>Installs the process-wide sink; null reverts to discarding records.</summary>
        public static void UseSink(ILogSink sink)
        {
            _sink = sink ?? new NullSink();
        }

        public static void Info(string component, string message)
        {
            Write(LogLevel.Info, component, message, null);
        }

        public static void Warn(string component, string message, Exception exception = null)
        {
            Write(LogLevel.Warning, component, message, exception);
        }

        public static void Error(string component, string message, Exception exception = null)
        {
            Write(LogLevel.Error, component, message, exception);
        }

        private static void Write(LogLevel level, string component, string message, Exception exception)
        {
            try
            {
                // A null component or message reaches the sink as an empty string; the exception
                // may still be null.
                _sink.Write(level, component ?? "", message ?? "", exception);
            }
            catch
            {
                // Logging is never allowed to turn into an error of its own: a failing sink
                // must not change what the operator's session does.
            }
        }
    }
}
