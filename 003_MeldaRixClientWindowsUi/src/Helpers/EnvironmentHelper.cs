/*
 * Reads host details from the Windows registry through an injected IRegistryHelper: an environment
 * label from the current user's hive, and the installed VDA version and Windows version from the
 * local machine hive. Each method opens its key in a using block, so the key is released before
 * the method returns, and a missing key yields a fallback value rather than an exception.
 * SupportsWebsockets builds on GetWindowsVersion and rereads the registry on every access.
 */
using Microsoft.Win32;
using MeldaRix.Client.Windows.Cbfs.Helpers;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public interface IEnvironmentHelper
    {
        string GetEnvironment();
        string GetVdaVersion();
        bool SupportsWebsockets { get; }
        System.Version GetWindowsVersion();
    }

    public class EnvironmentHelper : IEnvironmentHelper
    {
        private string BaseApplicationKey => @"SOFTWARE\Obrotro\VelvaNo";
        private const string EnvironmentValueName = "Environment";
        private const string BaseVdaKey = @"SOFTWARE\Obrotro\Versions\Obrotro Virtual Desktop Agent";
        private const string VdaVersionKey64Bit = "Obrotro Virtual Desktop Agent - x64";
        private const string VdaVersionKey32Bit = "Obrotro Virtual Desktop Agent - x86";
        private const string WindowsVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string WindowsMajorVersionValueName = "CurrentMajorVersionNumber";
        private const string WindowsMinorVersionValueName = "CurrentMinorVersionNumber";
        private const string WindowsBuildNumberValueName = "CurrentBuildNumber";
        private const string WindowsCurrentVersionValueName = "CurrentVersion";

        private readonly IRegistryHelper registryHelper;

        public EnvironmentHelper(IRegistryHelper registryHelper)
        {
            this.registryHelper = registryHelper;
        }

        /// <summary>
        /// Returns the Environment (ST/Prod)
        /// </summary>
        public string GetEnvironment()
        {
            // A missing key and a missing value both give null, so callers cannot tell the two
            // cases apart.
            using (var regkey = registryHelper.OpenSubKey(Registry.CurrentUser, BaseApplicationKey))
            {
                if (regkey != null && registryHelper.TryGetValue(regkey, EnvironmentValueName, out string value))
                {
                    return value.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the Obrotro VDA version if installed. Returns null if the VDA key is missing and an empty string if it holds no version.
        /// </summary>
        public string GetVdaVersion()
        {
            using (var regkey = registryHelper.OpenSubKey(Registry.LocalMachine, BaseVdaKey))
            {
                if (regkey is null)
                {
                    return null;
                }
                // The 64-bit value name is checked first, so if both values are present the x64
                // version is the one returned.
                if (registryHelper.TryGetValue(regkey, VdaVersionKey64Bit, out object value))
                {
                    return value.ToString();
                }
                if (registryHelper.TryGetValue(regkey, VdaVersionKey32Bit, out object value32Bit))
                {
                    return value32Bit.ToString();
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the version of the Windows Operating System.
        /// </summary>
        public System.Version GetWindowsVersion()
        {
            using (var regkey = registryHelper.OpenSubKey(Registry.LocalMachine, WindowsVersionKey))
            {
                if (regkey is null)
                {
                    // With no key the version falls back to 6.1, which SupportsWebsockets treats
                    // as below 6.2 and so reports false.
                    return new System.Version("6.1");
                }
                registryHelper.TryGetValue(regkey, WindowsMajorVersionValueName, out object windowsMajorver);
                registryHelper.TryGetValue(regkey, WindowsMinorVersionValueName, out object windowsMinorver);
                registryHelper.TryGetValue(regkey, WindowsBuildNumberValueName, out object windowsBuildNumber);
                // When either the major or the minor value is absent, the dotted CurrentVersion
                // string, such as "6.1", is parsed instead.
                if (windowsMajorver == null || windowsMinorver == null)
                {
                    registryHelper.TryGetValue(regkey, WindowsCurrentVersionValueName, out string currentVersion);
                    return new System.Version(currentVersion);
                }
                // Example: major 10, minor 0 and build "19045" become "10.0.19045". The results of
                // the TryGetValue calls above are ignored, and only the null check decides which
                // path is taken.
                return new System.Version($"{windowsMajorver}.{windowsMinorver}.{windowsBuildNumber}");
            }
        }

        /// <summary>
        /// Does the windows version support web sockets?
        /// </summary>
        public bool SupportsWebsockets
        {
            get
            {
                System.Version windowsVersion = GetWindowsVersion();

                // Versions are compared component by component, so 6.1 fails while 6.2 and
                // 10.0.19045 pass. 6.2.9200 also passes, because the undefined build of "6.2"
                // compares lower than any defined build.
                return (windowsVersion >= new System.Version("6.2"));
            }
        }
    }
}
