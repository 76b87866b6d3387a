/*
 * Declares P/Invoke entry points into a native IPC library and wraps its send and receive calls
 * for managed arrays and strings. Endpoints are int handles issued by WinIpcCreate or WinIpcAccept
 * and passed to the other calls, and every call reports an SfResult. Receive buffers are allocated
 * on the native side, so the wrappers copy them into managed memory and return the pointer through
 * WinIpcReleaseMemory. Names and the sd_sddl argument are passed as raw byte arrays, leaving
 * encoding and any terminator to the caller.
 */
using MeldaRix.Client.Windows.Ui.Enums;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MeldaRix.Client.Windows.Ui.Interop
{
    internal class WindowsIpc
    {
        [DllImport("MeldaRix.Client.Windows.Ipc.dll")]
        internal static extern SfResult WinIpcInitialize();

        [DllImport("MeldaRix.Client.Windows.Ipc.dll")]
        internal static extern SfResult WinIpcUninitialize();

        [DllImport("MeldaRix.Client.Windows.Ipc.dll")]
        internal static extern SfResult WinIpcCreate(out int handle);

        [DllImport("MeldaRix.Client.Windows.Ipc.dll")]
        internal static extern SfResult WinIpcBind(int handle, byte[] ipc_name, byte ipc_name_decoration, byte[] sd_sddl);

        [DllImport("MeldaRix.Client.Windows.Ipc.dll")]
        internal static extern SfResult WinIpcListen(int handle);

        [DllImport("MeldaRix.Client.Windows.Ipc.dll")]
        internal static extern SfResult WinIpcAccept(int server_handle, out int client_handle);

        [DllImport("MeldaRix.Client.Windows.Ipc.dll")]
        internal static extern SfResult WinIpcConnect(int handle, byte[] ipc_name);

        [DllImport("MeldaRix.Client.Windows.Ipc.dll")]
        private static extern SfResult WinIpcSend(int handle, byte[] buffer, int length);

        [DllImport("MeldaRix.Client.Windows.Ipc.dll")]
        private static extern SfResult WinIpcReceive(int handle, out IntPtr buffer, out int length);

        [DllImport("MeldaRix.Client.Windows.Ipc.dll")]
        internal static extern SfResult WinIpcReleaseMemory(IntPtr buffer);

        [DllImport("MeldaRix.Client.Windows.Ipc.dll")]
        internal static extern SfResult WinIpcDestroy(int handle);

        [DllImport("MeldaRix.Client.Windows.Ipc.dll")]
        internal static extern IntPtr WinIpcGetIdentityToken(int handle);

        /// <summary>
        /// Sends the whole array, with its Length passed as the native length argument.
        /// </summary>
        internal static SfResult WinIpcSend(int handle, byte[] buffer)
        {
            return WinIpcSend(handle, buffer, buffer.Length);
        }

        /// <summary>
        /// On success, copies length bytes from the native buffer into a new array and then
        /// releases the native buffer; on any other result, buffer is null and nothing is released.
        /// </summary>
        internal static SfResult WinIpcReceive(int handle, out byte[] buffer)
        {
            buffer = null;

            int length = 0;
            IntPtr buf = IntPtr.Zero;
            var result = WinIpcReceive(handle, out buf, out length);

            if (result == SfResult.SfSuccess)
            {
                byte[] b = new byte[length];

                Marshal.Copy(buf, b, 0, b.Length);
                buffer = b;

                // Released only after the copy, since buf refers to memory owned by the native
                // library.
                WinIpcReleaseMemory(buf);
            }

            return result;
        }

        /// <summary>
        /// Works like WinIpcReceive but decodes the bytes as UTF-8 and strips trailing NUL
        /// characters, so the bytes 0x61 0x62 0x00 0x00 become "ab"; on failure buffer stays empty
        /// rather than null.
        /// </summary>
        internal static SfResult WinIpcReceiveString(int handle, out string buffer)
        {
            buffer = string.Empty;

            int length = 0;
            IntPtr buf = IntPtr.Zero;
            var result = WinIpcReceive(handle, out buf, out length);

            if (result == SfResult.SfSuccess)
            {
                byte[] b = new byte[length];

                Marshal.Copy(buf, b, 0, b.Length);

                string s = Encoding.UTF8.GetString(b);
                s = s.TrimEnd('\0');
                buffer = s;

                WinIpcReleaseMemory(buf);
            }

            return result;
        }


        public WindowsIpc()
        {
        }
    }
}
