using System;
using System.Collections.Concurrent;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// Screen scaling, and the last bounds and state of each kind of window.
    /// </summary>
    public static class WindowPositioner
    {
        private static readonly Lazy<Point> dpiScaleFactor = new Lazy<Point>(GetDpiScaleFactor);

        private static readonly ConcurrentDictionary<Type, (Rect Bounds, WindowState State)> positions = new ConcurrentDictionary<Type, (Rect Bounds, WindowState State)>();

        /// <summary>
        /// Device pixels per device-independent pixel, e.g. 1.5 at 144 DPI.
        /// </summary>
        public static Point DpiScaleFactor => dpiScaleFactor.Value;

        /// <summary>
        /// Keeps the window's normal bounds with the given state, one entry per window type.
        /// </summary>
        public static void StorePosition(Window window, WindowState state)
        {
            positions[window.GetType()] = (window.RestoreBounds, state);
        }

        private static Point GetDpiScaleFactor()
        {
            using (var graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                return new Point(graphics.DpiX / 96.0, graphics.DpiY / 96.0);
            }
        }
    }
}
