/*
 * Static helpers that report runtime facts: the installed .NET Framework 4.x release read from the
 * registry, a friendly application name for a file extension via the shell's AssocQueryString, and
 * the Windows version and display name. The OS methods delegate to an IEnvironmentHelper resolved
 * lazily from the ServiceLocator, so that service must be registered before the first OS query.
 * The .NET result is computed once and kept in a static nullable field for the life of the
 * process.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using MeldaRix.Client.Core.Services;
using Analytics = MeldaRix.Client.Core.Services.Analytics;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public static class VersionHelper
    {
        /// <summary>
        /// Null until the EnvironmentHelper property first resolves it from the ServiceLocator.
        /// </summary>
        private static IEnvironmentHelper environmentHelper;

        private static IEnvironmentHelper EnvironmentHelper
        {
            get
            {
                if (environmentHelper is null)
                {
                    environmentHelper = ServiceLocator.GetInstance<IEnvironmentHelper>();
                }
                return environmentHelper;
            }
        }

        [Flags]
        private enum AssocF
        {
            None = 0
        }

        private enum AssocStr
        {
            FriendlyAppName = 4
        }

        [DllImport("Shlwapi.dll", SetLastError = false, CharSet = CharSet.Auto)]
        private static extern uint AssocQueryString(AssocF flags, AssocStr str, string pszAssoc, string pszExtra,
            [Out] StringBuilder pszOut, ref uint pcchOut);

        public static DotNetVersion GetDotNetVersion()
        {
            if (dotNetVersion.HasValue)
            {
                return dotNetVersion.Value;
            }
            // The 32-bit registry view is opened explicitly, so the same view is read whether the
            // process runs as 32-bit or 64-bit.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                            .OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                if (key?.GetValue("Release") != null)
                {
                    int version = (int)key.GetValue("Release");

                    // Thresholds are checked from highest down and the first match wins. For
                    // example, Release 394000 fails 460798, 394802 and 394254, then passes 393295
                    // and maps to Version46.
                    if (version >= 460798)
                    {
                        dotNetVersion = DotNetVersion.Version47OrLater;
                    }
                    else if (version >= 394802)
                    {
                        dotNetVersion = DotNetVersion.Version462;
                    }
                    else if (version >= 394254)
                    {
                        dotNetVersion = DotNetVersion.Version461;
                    }
                    else if (version >= 393295)
                    {
                        dotNetVersion = DotNetVersion.Version46;
                    }
                    else if (version >= 379893)
                    {
                        dotNetVersion = DotNetVersion.Version452;
                    }
                    else if (version >= 378675)
                    {
                        dotNetVersion = DotNetVersion.Version451;
                    }
                    else
                    {
                        // Any Release below 378675 maps to 4.5, while a missing key or missing
                        // Release value maps to Version40OrEarlier.
                        dotNetVersion = DotNetVersion.Version45;
                    }
                }
                else
                {
                    dotNetVersion = DotNetVersion.Version40OrEarlier;
                }
            }

            return dotNetVersion.Value;
        }

        public static bool TryGetAppName(string extension, out string appName)
        {
            uint pcchOut = 0;
            appName = null;
            // The first call passes no buffer so that the shell writes the needed length into
            // pcchOut. The shell returns S_FALSE (1) in that case, so any other result means there
            // is no association.
            if (AssocQueryString(AssocF.None, AssocStr.FriendlyAppName, extension, null, null, ref pcchOut) != 1)
                return false;
            // pcchOut counts the terminating null, so this capacity holds the whole name, and the
            // second call must return S_OK (0).
            var stringBuilder = new StringBuilder((int)pcchOut);
            if (AssocQueryString(AssocF.None, AssocStr.FriendlyAppName, extension, null, stringBuilder, ref pcchOut) != 0)
                return false;
            appName = stringBuilder.ToString();
            return true;
        }

        /// <summary>
        /// Returns the version of the Windows Operating System.
        /// </summary>
        public static Version GetOSVersion()
        {
            return EnvironmentHelper.GetWindowsVersion();
        }

        /// <summary>
        /// Returns the name of the Windows Operating System.
        /// </summary>
        public static string GetOSName()
        {
            var version = GetOSVersion();
            var osName = "Unknown";

            // Only majors 6 and 10 are recognized: 6.1, 6.2 and 6.3 map to Windows 7, 8 and 8.1,
            // any 10.x maps to Windows 10, and anything else, such as 6.0 or 5.1, stays "Unknown".
            switch (version.Major)
            {
                case 6:
                    switch (version.Minor)
                    {
                        case 1:
                            osName = "Windows 7";
                            break;
                        case 2:
                            osName = "Windows 8";
                            break;
                        case 3:
                            osName = "Windows 8.1";
                            break;
                    }
                    break;
                case 10:
                    osName = "Windows 10";
                    break;
            }

            return osName;
        }

        /// <summary>
        /// Each member's numeric value equals the lowest Release that GetDotNetVersion maps to it,
        /// except Version45 and Version40OrEarlier, which are reached by falling through. The
        /// Analytics.Name label is the text reported for each member.
        /// </summary>
        public enum DotNetVersion
        {
            [Analytics.Name("4.0")]
            Version40OrEarlier = 0,
            [Analytics.Name("4.5")]
            Version45 = 378389,
            [Analytics.Name("4.5.1")]
            Version451 = 378675,
            [Analytics.Name("4.5.2")]
            Version452 = 379893,
            [Analytics.Name("4.6")]
            Version46 = 393295,
            [Analytics.Name("4.6.1")]
            Version461 = 394254,
            [Analytics.Name("4.6.2")]
            Version462 = 394802,
            [Analytics.Name("4.7")]
            Version47OrLater = 460798
        }

        /// <summary>
        /// Cache for GetDotNetVersion, null until the first call computes it.
        /// </summary>
        private static DotNetVersion? dotNetVersion = null;
    }
}
