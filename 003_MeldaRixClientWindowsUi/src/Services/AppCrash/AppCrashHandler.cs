/*
 * Works out how the previous run ended and reports crashes found in the Windows Application event
 * log. The exit type is read once, lazily, from the registry through IAppCrashRegistryHelper.
 * MarkAppExitHandled records Normal or ObservedCrash for the next run to read.
 * ReportUnhandledAppCrashAsync pulls event-log errors logged since the stored check time and wraps
 * each in an UnhandledAppCrashException. It sends each one to IReportingService tagged with the
 * caller's id, then moves the check time to now so that the next read starts after these entries.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Ui.Services.FeatureToggles;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Client.Core.Services;

namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    public class AppCrashHandler : IAppCrashHandler
    {
        public const string ObservedCrashLogIdPrefix = "observedCrash";
        public const string UnobservedCrashLogIdPrefix= "unobservedCrash";

        private static readonly string LogTag = "[AppCrashHandler]";
        private readonly IAppCrashRegistryHelper appCrashRegistryHelper;
        private readonly IReportingService reportingService;
        private readonly IEventViewerCfWinErrorProvider eventViewerErrorProvider;
        private readonly ILogger logger;

        /// <summary>
        /// Caches the result of GetAppExitType, so the registry read and any reset it triggers
        /// happen once per instance, however often GetLastAppExitType is called.
        /// </summary>
        private readonly Lazy<AppExitType> appExitTypeLazy;
        /// <summary>
        /// Used only when no check time is stored, which makes the first report look back over two
        /// days.
        /// </summary>
        private static readonly TimeSpan DefaultEventViewerCheckTimeFrame = TimeSpan.FromDays(2); // two day buffer to upload missed logs from the previous run

        public AppCrashHandler(IAppCrashRegistryHelper appCrashRegistryHelper, IReportingService reportingService, IEventViewerCfWinErrorProvider eventViewerErrorProvider, ILogger logger)
        {
            this.appCrashRegistryHelper = appCrashRegistryHelper;
            this.reportingService = reportingService;
            this.eventViewerErrorProvider = eventViewerErrorProvider;
            this.logger = logger;
            this.appExitTypeLazy = new Lazy<AppExitType>(() => GetAppExitType());
        }

        public AppExitType GetLastAppExitType()
        {
            return appExitTypeLazy.Value;
        }

        public void MarkAppExitHandled(bool appCrashing)
        {
            var exitType = appCrashing ? AppExitType.ObservedCrash : AppExitType.Normal;
            appCrashRegistryHelper.SetLastAppExitValue(exitType);
        }

        public Task<bool> ReportUnhandledAppCrashAsync(string id)
        {
            // Runs on the thread pool so that the event-log read and the uploads do not block the
            // caller. The result is true only when at least one crash entry was found and
            // reported.
            return Task.Run(() => ReportUnhandledAppCrashes(id));
        }

        private bool ReportUnhandledAppCrashes(string id)
        {
            try
            {
                logger.Info(LogTag + " ReportUnhandledAppCrashes starting..");
                var exceptions = GetExceptions().ToList();

                foreach (var exception in exceptions)
                {
                    var data = ToStringStringDictionary(exception.Data, id);
                    reportingService.HandledException(exception, true, data);
                }

                // The check time moves forward only after every exception has been handed to the
                // reporting service. If any step throws, the catch skips this line, so the next
                // call reads the same window again.
                SetEventViewerReadNow();
                logger.Info(LogTag + " ReportUnhandledAppCrashes done.");
                return exceptions.Any();
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogTag + " Error in reporting unhandled exceptions");
                return false;
            }
        }

        private AppExitType GetAppExitType()
        {
            // A missing or unreadable value counts as Normal here, so the registry helper's
            // UnobservedCrash out value is ignored.
            if (!appCrashRegistryHelper.TryGetLastAppExitValue(out var lastReportedAppExitType))
            {
                lastReportedAppExitType = AppExitType.Normal; // first run
            }

            // Any non-Normal value is returned as read, after the stored value has been
            // overwritten. That registry write is not guarded, so its exception reaches callers of
            // GetLastAppExitType.
            if (lastReportedAppExitType != AppExitType.Normal)
            {
                // resetting back as we are going to start fresh in this run
                appCrashRegistryHelper.SetLastAppExitValue(AppExitType.UnobservedCrash);

                // the probability that we will not log an app crash that too after crashing once is low
                // so read all logs to aggressively collect the crash logs
                SetEventViewerReadNow();
            }

            return lastReportedAppExitType;
        }

        private IEnumerable<UnhandledAppCrashException> GetExceptions()
        {
            var lastReadTime = GetEventViewerLastReadTimeUtc();
            logger.Info($"{LogTag} last event viewer read time: {lastReadTime}");
            var exceptions = eventViewerErrorProvider.GetErrors(lastReadTime).Select(error => ToException(error));
            return exceptions;
        }

        private UnhandledAppCrashException ToException(CfWinEventViewerError eventViewerError)
        {
            return new UnhandledAppCrashException
            {
                Data =
                {
                    ["EventViewerDetails"] = eventViewerError.Details,
                }
            };
        }

        /// <summary>
        /// Example: with no stored time and UtcNow at 12:00, the result is 12:00 two days earlier,
        /// which gives a 48-hour event-log window.
        /// </summary>
        private DateTime GetEventViewerLastReadTimeUtc()
        {
            if (appCrashRegistryHelper.TryGetLastEventViewerCheckTime(out var time))
            {
                return time;
            }

            return DateTime.UtcNow.Subtract(DefaultEventViewerCheckTimeFrame);
        }

        private void SetEventViewerReadNow()
        {
            // DateTime.Now has Local kind, so the registry helper's ToUniversalTime converts it to
            // the matching UTC moment before storing it.
            appCrashRegistryHelper.SetLastEventViewerCheckTime(DateTime.Now); // need this to be in local time
        }

        private Dictionary<string, string> ToStringStringDictionary(IDictionary keyValuePairs, string id)
        {
            var dictionary = new Dictionary<string, string>();

            foreach (var key in keyValuePairs.Keys)
            {
                // A null value throws here, which ReportUnhandledAppCrashes catches and turns into
                // a false result.
                dictionary[key.ToString()] = keyValuePairs[key].ToString();
            }

            // Set after the copy, so it overrides any Data entry that already has the key Id.
            dictionary["Id"] = id;

            return dictionary;
        }
    }
}
