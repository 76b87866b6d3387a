/*
 * Declares user32 and kernel32 calls for posting window messages, bringing a window to the
 * foreground and getting short path names. The static constructor registers the named message
 * "SFWindows.RestoreWin" once, and RestoreWindowMessage keeps its ID for callers, for example to
 * post to HWND_BROADCAST.
 */
namespace MeldaRix.Client.Windows.Ui.Helpers
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    public static class NativeWindowMethods
    {
        public const int HWND_BROADCAST = 0xFFFF;

        public static readonly int RestoreWindowMessage;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", SetLastError = false)]
        internal static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr WindowHandle);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int GetShortPathName(string pathName, StringBuilder shortName, int cbShortName);

        /// <summary>
        /// RegisterWindowMessage returns the same ID to every process that registers the same
        /// string.
        /// </summary>
        static NativeWindowMethods()
        {
            RestoreWindowMessage = NativeWindowMethods.RegisterWindowMessage("SFWindows.RestoreWin");
        }
    }
}
