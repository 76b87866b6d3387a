// Stand-in for the product's native interop: MeldaRix.Client.Windows.Cbfs.Interop.
using System;
using System.Runtime.InteropServices;

namespace MeldaRix.Client.Windows.Cbfs.Interop
{
    public static class Kernel32
    {
        public delegate bool HandlerRoutine(CtrlTypes ctrlType);

        /// <summary>
        /// The console control events Windows sends.
        /// </summary>
        public enum CtrlTypes
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetConsoleCtrlHandler(IntPtr handlerRoutine, bool add);
    }
}
