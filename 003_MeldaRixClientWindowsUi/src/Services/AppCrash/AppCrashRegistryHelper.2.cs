/*
 * Persists the crash handler's two markers, the last exit type and the last event log check time,
 * as string values under one subkey of the current user's registry hive. The readers log failures
 * and report them as false. The time writer also logs and swallows failures, while the exit-type
 * writer lets them propagate.
 */
using Microsoft.Win32;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using System;

namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    public class AppCrashRegistryHelper : IAppCrashRegistryHelper
    {
        private const string LastAppExitTypeKey = "LastAppExitValue";
        private const string LastEventViewerCheckTimeKey = "LastEventViewerCheckTime";
        private static readonly string LogTag = "[AppCrashRegistryHelper]";

        private readonly IRegistryHelper registryHelper;
        private readonly ILogger logger;

        public AppCrashRegistryHelper(IRegistryHelper registryHelper, ILogger logger)
        {
            this.registryHelper = registryHelper;
            this.logger = logger;
        }

        /// <summary>
        /// Returns false with UnobservedCrash when the value is missing, is not a string, or the
        /// read fails; a string that Enum.TryParse rejects returns false with the enum's default
        /// instead. For example, a stored "ObservedCrash" yields true and ObservedCrash.
        /// </summary>
        public bool TryGetLastAppExitValue(out AppExitType appExitType)
        {
            try
            {
                using var appExitingValueKey = registryHelper.OpenWritableSubKey(Registry.CurrentUser, "SOFTWARE\\Obrotro\\VelvaNo");
                if (registryHelper.TryGetValue(appExitingValueKey, LastAppExitTypeKey, out var value))
                {
                    if (value is string appExitTypeString)
                    {
                        return Enum.TryParse(appExitTypeString, out appExitType);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, $"{LogTag} Unable to get value of {LastAppExitTypeKey}");
            }

            appExitType = AppExitType.UnobservedCrash;
            return false;
        }

        public void SetLastAppExitValue(AppExitType appExitType)
        {
            using var appExitingValueKey = registryHelper.OpenWritableSubKey(Registry.CurrentUser, "SOFTWARE\\Obrotro\\VelvaNo");
            // Stores the enum name, the same form that Enum.TryParse reads back above.
            registryHelper.SetValue(appExitingValueKey, LastAppExitTypeKey, appExitType.ToString());
        }

        public bool TryGetLastEventViewerCheckTime(out DateTime time)
        {
            try
            {
                using var appExitingValueKey = registryHelper.OpenSubKey(Registry.CurrentUser, "SOFTWARE\\Obrotro\\VelvaNo");
                if (registryHelper.TryGetValue(appExitingValueKey, LastEventViewerCheckTimeKey, out var value))
                {
                    if (value is string appExitTime)
                    {
                        // The stored text is a UTC time formatted with the current culture, so
                        // parsing relies on that same culture, and the result holds the UTC clock
                        // time.
                        return DateTime.TryParse(appExitTime, out time);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, $"{LogTag} Unable to get value of {LastEventViewerCheckTimeKey}");
            }

            time = default;
            return false;
        }

        public void SetLastEventViewerCheckTime(DateTime time)
        {
            try
            {
                using var appExitingValueKey = registryHelper.OpenWritableSubKey(Registry.CurrentUser, "SOFTWARE\\Obrotro\\VelvaNo");
                // Converts to UTC first, so callers may pass local time; a value already of Utc
                // kind is left unchanged.
                registryHelper.SetValue(appExitingValueKey, LastEventViewerCheckTimeKey, time.ToUniversalTime().ToString());
            }
            catch (Exception e)
            {
                logger.Error(e, $"{LogTag} Unable to set value of {LastEventViewerCheckTimeKey}");
            }
        }
    }
}
