/*
 * Takes a window handle from the supplied function, sizes a 24-bit bitmap from the window
 * rectangle, has user32 draw the window into it, and hands the bitmap to ScreenshotEncoder; each
 * failed step yields null.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using InvoiceAI.Application.ProblemReports;

namespace InvoiceAI.Infrastructure.Diagnostics
{
    /// <summary>
    /// Снимок окна POS-терминала. <c>PrintWindow</c> с признаком
    /// <c>PW_RENDERFULLCONTENT</c> отрисовывает окно в битмап независимо от того, что над
    /// ним на экране. Свернутое окно не снимается.
    /// </summary>
    public sealed class WindowScreenshotSource : IScreenshotSource
    {
        private const uint RenderFullContent = 0x00000002;

        /// <summary>
        /// Called on every Capture, so the handle is never cached.
        /// </summary>
        private readonly Func<IntPtr> _window;

        public WindowScreenshotSource(Func<IntPtr> window)
        {
            _window = window ?? throw new ArgumentNullException(nameof(window));
        }

        public ScreenshotImage Capture()
        {
            var window = _window();
            // A minimized window or a failed rectangle query returns null before any bitmap is
            // allocated.
            if (IsIconic(window) || !GetWindowRect(window, out var rect))
                return null;

            var width = rect.Right - rect.Left;
            var height = rect.Bottom - rect.Top;
            // Guards a degenerate rectangle, e.g. Left = Right = 100 gives width 0.
            if (width <= 0 || height <= 0)
                return null;

            using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    var target = graphics.GetHdc();
                    try
                    {
                        if (!PrintWindow(window, target, RenderFullContent))
                            return null;
                    }
                    finally
                    {
                        // The finally releases the device context even when PrintWindow fails,
                        // before the Graphics is disposed.
                        graphics.ReleaseHdc(target);
                    }
                }

                // Encode can still return null when no width and quality step fits the size limit.
                return ScreenshotEncoder.Encode(bitmap);
            }
        }

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr window, out Rect rect);

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr window, IntPtr context, uint flags);

        [StructLayout(LayoutKind.Sequential)]
        private struct Rect
        {
            public int Left, Top, Right, Bottom;
        }
    }
}
