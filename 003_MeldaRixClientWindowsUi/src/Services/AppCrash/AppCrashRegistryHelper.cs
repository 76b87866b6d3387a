/*
 * Stores the last exit type and the last event-log check time as strings in a current-user
 * registry subkey, using IRegistryHelper for every open, read and write. The read methods signal
 * failure by returning false and log any exception. The check-time setter logs and swallows
 * errors, while the exit-type setter lets them propagate.
 */
using MeldaRix.Api.Client.Logging;
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.Helpers;

namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    public class AppCrashRegistryHelper : IAppCrashRegistryHelper
    {
        private static readonly string LogTag = "[AppCrashRegistryHelper]";
        private const string LastAppExitTypeKey = "LastAppExitValue";
        private const string LastEventViewerCheckTimeKey = "LastEventViewerCheckTime";
        private readonly IRegistryHelper registryHelper;
        private readonly ILogger logger;

        public AppCrashRegistryHelper(IRegistryHelper registryHelper, ILogger logger)
        {
            this.registryHelper = registryHelper;
            this.logger = logger;
        }

        public bool TryGetLastAppExitValue(out AppExitType appExitType)
        {
            try
            {
                // A missing value, a non-string value or any exception falls through to the
                // UnobservedCrash fallback below.
                using (var key = registryHelper.OpenWritableSubKey(Registry.CurrentUser, "SOFTWARE\\Obrotro\\VelvaNo"))
                {
                    if (registryHelper.TryGetValue(key, LastAppExitTypeKey, out var valueObject) &&
                        valueObject is string value)
                    {
                        // An unparsable string returns false at once with Enum.TryParse's default
                        // result, not with the fallback. A numeric string parses even if it names
                        // no defined member.
                        return Enum.TryParse(value, out appExitType);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, LogTag + " Unable to get value of LastAppExitValue");
            }

            appExitType = AppExitType.UnobservedCrash;
            return false;
        }

        public void SetLastAppExitValue(AppExitType appExitType)
        {
            using (var key = registryHelper.OpenWritableSubKey(Registry.CurrentUser, "SOFTWARE\\Obrotro\\VelvaNo"))
            {
                registryHelper.SetValue(key, LastAppExitTypeKey, appExitType.ToString());
            }
        }

        public bool TryGetLastEventViewerCheckTime(out DateTime time)
        {
            try
            {
                using (var key = registryHelper.OpenSubKey(Registry.CurrentUser, "SOFTWARE\\Obrotro\\VelvaNo"))
                {
                    if (registryHelper.TryGetValue(key, LastEventViewerCheckTimeKey, out var valueObject) &&
                        valueObject is string value)
                    {
                        // Parsed with the current culture; the result has Unspecified kind, though
                        // callers treat it as UTC.
                        return DateTime.TryParse(value, out time);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, LogTag + " Unable to get value of LastEventViewerCheckTime");
            }

            time = default;
            return false;
        }

        public void SetLastEventViewerCheckTime(DateTime time)
        {
            try
            {
                using (var key = registryHelper.OpenWritableSubKey(Registry.CurrentUser, "SOFTWARE\\Obrotro\\VelvaNo"))
                {
                    // Stored as UTC in the current culture's default format, which
                    // TryGetLastEventViewerCheckTime parses back. For example, a local 10:00 at
                    // UTC+2 is stored as 08:00.
                    registryHelper.SetValue(key, LastEventViewerCheckTimeKey, time.ToUniversalTime().ToString());
                }
            }
            catch (Exception e)
            {
                logger.Error(e, LogTag + " Unable to set value of LastEventViewerCheckTime");

            }
        }
    }
}
