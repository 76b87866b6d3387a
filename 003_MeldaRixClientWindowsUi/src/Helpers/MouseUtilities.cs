/*
 * Reads the cursor position with Win32 GetCursorPos and converts it from screen coordinates into
 * coordinates relative to a WPF visual. PointFromScreen requires that visual to be connected to a
 * presentation source.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class MouseUtilities
    {
        /// <summary>
        /// Sequential layout with two ints matches the native POINT structure that GetCursorPos
        /// fills in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Win32Point
        {
            public int X;
            public int Y;
        };

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(ref Win32Point pt);

        public static Point GetMousePosition(Visual relativeTo)
        {
            Win32Point w32Mouse = default(Win32Point);
            GetCursorPos(ref w32Mouse);
            return relativeTo.PointFromScreen(new Point(w32Mouse.X, w32Mouse.Y));
        }
    }
}
