/*
 * Declares user32 and kernel32 calls for posting window messages, bringing a window to the front
 * and getting short path names. The static constructor registers RestoreWindowMessage once per
 * process. RegisterWindowMessage gives the same id for the same string in every process, so the id
 * can be posted to HWND_BROADCAST and recognised by any window that registered it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public static class NativeWindowMethods
    {
        /// <summary>
        /// The reserved handle that makes PostMessage deliver to all top-level windows.
        /// </summary>
        public const int HWND_BROADCAST = 0xffff;
        public static readonly int RestoreWindowMessage;

        [DllImport("user32.dll",CharSet = CharSet.Auto,SetLastError = true)]
        internal static extern int RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        internal static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr WindowHandle);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int GetShortPathName(string pathName, StringBuilder shortName, int cbShortName);
 
        static NativeWindowMethods() // static constructor will be called exactly once (per class)
        {
            RestoreWindowMessage = RegisterWindowMessage("SFWindows.RestoreWin");
        }
    }
}
