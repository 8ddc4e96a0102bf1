/*
 * Stores per-organization feedback consent in a small JSON file, as reported by the server, and
 * adds Win32 helpers for user activity. Each check reads the file again under the lock, so answers
 * follow the file rather than a cache. A missing, unreadable or malformed file reads as holding no
 * organizations. Until the server has reported a value, both IsEnabled and IsDisabled return
 * false. UserIdle wraps user32 calls for idle time, window visibility and foreground state, and
 * falls back to fixed answers on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Application.Feedback;
using InvoiceAI.Infrastructure.Storage;
using Newtonsoft.Json;

namespace InvoiceAI.Infrastructure.Feedback
{
    public sealed class TelemetryGate : IFeedbackGate
    {
        private const string FileName = "match-feedback-gate.json";
        /// <summary>
        /// Observe trims the stored map to this many organizations.
        /// </summary>
        private const int MaxOrganizations = 20;

        /// <summary>
        /// One lazily created instance per process, at the default file path.
        /// </summary>
        public static TelemetryGate Shared => SharedInstance.Value;

        private static readonly Lazy<TelemetryGate> SharedInstance = new Lazy<TelemetryGate>(() => new TelemetryGate(PluginStoragePath.Resolve(FileName)));

        private readonly string _path;
        private readonly object _gate = new object();

        public TelemetryGate(string path)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
        }

        public bool IsEnabled(string organizationId)
        {
            if (string.IsNullOrWhiteSpace(organizationId))
            {
                return false;
            }

            lock (_gate)
            {
                var state = Read();
                return state.Enabled.TryGetValue(organizationId, out var enabled) && enabled;
            }
        }

        public bool IsDisabled(string organizationId)
        {
            if (string.IsNullOrWhiteSpace(organizationId))
            {
                return false;
            }

            lock (_gate)
            {
                var state = Read();
                // An unknown organization is not disabled, so callers can tell it apart from an
                // explicit refusal.
                return state.Enabled.TryGetValue(organizationId, out var enabled) && !enabled;
            }
        }

        public void Observe(string organizationId, bool? serverValue)
        {
            // A null value means the server said nothing, so the stored state is left as it is.
            if (string.IsNullOrWhiteSpace(organizationId) || !serverValue.HasValue)
            {
                return;
            }

            lock (_gate)
            {
                var state = Read();
                // An unchanged value skips the file write.
                if (state.Enabled.TryGetValue(organizationId, out var current) && current == serverValue.Value)
                {
                    return;
                }

                state.Enabled.Remove(organizationId);
                state.Enabled[organizationId] = serverValue.Value;

                // Drops whichever key the dictionary enumerates first until at most 20 remain.
                while (state.Enabled.Count > MaxOrganizations)
                {
                    state.Enabled.Remove(state.Enabled.Keys.First());
                }

                Write(state);
            }
        }

        private State Read()
        {
            try
            {
                if (!System.IO.File.Exists(_path))
                {
                    return new State();
                }

                var loaded = JsonConvert.DeserializeObject<State>(System.IO.File.ReadAllText(_path));
                // JSON of "null", or JSON without an Enabled map, counts as empty.
                return loaded?.Enabled == null ? new State() : loaded;
            }
            catch (Exception)
            {
                // Any read or parse error counts as empty, so the next Observe writes a file
                // holding only the new value.
                return new State();
            }
        }

        private void Write(State state)
        {
            var directory = System.IO.Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }

            // Writing to a unique temporary file and then replacing or moving it means a failed
            // write leaves the previous file in place, not half-written JSON.
            var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                System.IO.File.WriteAllText(temp, JsonConvert.SerializeObject(state));
                if (System.IO.File.Exists(_path))
                {
                    System.IO.File.Replace(temp, _path, null);
                }
                else
                {
                    System.IO.File.Move(temp, _path);
                }
            }
            finally
            {
                // Removes the temporary file if the replace or move did not consume it.
                if (System.IO.File.Exists(temp))
                {
                    System.IO.File.Delete(temp);
                }
            }
        }

        private sealed class State
        {
            /// <summary>
            /// Ordinal comparison makes organization ids case-sensitive.
            /// </summary>
            public Dictionary<string, bool> Enabled { get; set; } = new Dictionary<string, bool>(StringComparer.Ordinal);
        }
    }

    internal static class UserIdle
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LastInputInfo info);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        /// <summary>
        /// The last-input time is a millisecond tick count; unsigned subtraction survives
        /// wraparound. For example, a last input at 4294967000 and a current tick of 500 give 796
        /// ms.
        /// </summary>
        public static TimeSpan IdleFor()
        {
            try
            {
                var info = new LastInputInfo { Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(LastInputInfo)) };
                if (!GetLastInputInfo(ref info))
                {
                    // A failed call reads as no idle time, so the user counts as active.
                    return TimeSpan.Zero;
                }
                return TimeSpan.FromMilliseconds((uint)(Environment.TickCount - (int)info.Time));
            }
            catch (Exception)
            {
                return TimeSpan.Zero;
            }
        }

        public static bool IsShown(System.Windows.Forms.Control control)
        {
            try
            {
                // A null control or one without a handle counts as hidden, while an exception
                // counts as shown.
                return control != null && control.IsHandleCreated && IsWindowVisible(control.Handle);
            }
            catch (Exception)
            {
                return true;
            }
        }

        public static bool IsInForeground()
        {
            try
            {
                GetWindowThreadProcessId(GetForegroundWindow(), out var processId);
                // Compares the foreground window's owning process with this process; any error
                // counts as being in the foreground.
                return processId == (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Mirrors the Win32 LASTINPUTINFO layout; Size must be set to the struct size before the
        /// call.
        /// </summary>
        private struct LastInputInfo
        {
            public uint Size;
            public uint Time;
        }
    }
}
