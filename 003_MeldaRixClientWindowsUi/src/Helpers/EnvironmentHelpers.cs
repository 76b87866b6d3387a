/*
 * Tells whether the process runs on Windows 7 by checking for the NT platform with an OS version
 * of exactly 6.1.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public static class EnvironmentHelpers
    {
        /// <summary>
        /// Windows 7 is version 6.1.
        /// </summary>
        public static bool IsWin7()
        {
            var version = Environment.OSVersion.Version;
            return Environment.OSVersion.Platform == PlatformID.Win32NT && version.Major == 6 && version.Minor == 1;
        }
    }
}
