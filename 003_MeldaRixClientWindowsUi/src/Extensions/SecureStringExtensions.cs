/*
 * Turns a SecureString into a plain managed string by copying it to unmanaged memory, reading it
 * back, then zeroing and freeing that buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    /// <summary>
    ///     Extension methods for the secure string
    /// </summary>
    public static class SecureStringExtensions
    {
        public static string ConvertToUnSecureString(this SecureString password)
        {
            // Null and empty input both return null, never an empty string.
            if (password == null || password.Length == 0)
            {
                return null;
            }

            var unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(password);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                // Runs even if reading fails, so the unmanaged plain-text copy is wiped before its
                // memory is released.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }
    }
}
