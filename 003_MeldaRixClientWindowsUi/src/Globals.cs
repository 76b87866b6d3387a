using System;
using System.Globalization;
using System.Reflection;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui
{
    /// <summary>
    /// Application-wide names and constants.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// The application's name; also the name of its folders, so it is never translated.
        /// </summary>
        public const string AppName = "VelvaNo";

        public static readonly CultureInfo EN_US_Culture = CultureInfo.GetCultureInfo("en-US");

        /// <summary>
        /// How often the updater checks for a new version.
        /// </summary>
        public static readonly TimeSpan UpdateLoopFrequency = TimeSpan.FromHours(24);

        /// <summary>
        /// The translated title shown on windows and message boxes.
        /// </summary>
        public static string AppTitle => AppResources.Title_VelvaNo;

        public static string InformationalVersionNumber =>
            typeof(Globals).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(Globals).Assembly.GetName().Version.ToString();

        /// <summary>
        /// The login page offers a choice of server environment in debug builds only.
        /// </summary>
#if DEBUG
        public static bool ShowEnvironmentSwitcher => true;
#else
        public static bool ShowEnvironmentSwitcher => false;
#endif
    }
}
