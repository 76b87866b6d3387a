/*
 * Detects and reports crashes of the previous app run by combining a stored exit marker with a
 * scan of the Windows event log. The first call to GetLastAppExitType reads the previous run's
 * marker once and at once rewrites it to UnobservedCrash, so a run that never calls
 * MarkAppExitHandled is flagged on the next start. ReportUnhandledAppCrashAsync turns each
 * matching event log error since the stored check time into an UnhandledAppCrashException and
 * sends it to the reporting service. It then advances that check time, and all persistent state
 * lives in the registry helper.
 */
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    public class AppCrashHandler : IAppCrashHandler
    {
        private static readonly string LogTag = "[AppCrashHandler]";
        private static readonly TimeSpan DefaultEventViewerCheckTimeFrame = TimeSpan.FromDays(2);
        public const string ObservedCrashLogIdPrefix = "observedCrash";
        public const string UnobservedCrashLogIdPrefix = "unobservedCrash";
        private readonly IAppCrashRegistryHelper appCrashRegistryHelper;
        private readonly IReportingService reportingService;
        private readonly IEventViewerCfWinErrorProvider eventViewerErrorProvider;
        private readonly ILogger logger;
        /// <summary>
        /// Defers the registry read-and-reset to the first GetLastAppExitType call and caches the
        /// result, so the reset runs once per instance and later calls return the same value.
        /// </summary>
        private readonly Lazy<AppExitType> AppExitTypeLazy;

        public AppCrashHandler(
            IAppCrashRegistryHelper appCrashRegistryHelper,
            IReportingService reportingService,
            IEventViewerCfWinErrorProvider eventViewerErrorProvider,
            ILogger logger)
        {
            this.appCrashRegistryHelper = appCrashRegistryHelper;
            this.reportingService = reportingService;
            this.eventViewerErrorProvider = eventViewerErrorProvider;
            this.logger = logger;
            AppExitTypeLazy = new Lazy<AppExitType>(GetAppExitType);
        }

        /// <summary>
        /// Call this at startup before MarkAppExitHandled: the first call resets the stored marker,
        /// so reading it after marking would return this run's mark and then overwrite it with
        /// UnobservedCrash.
        /// </summary>
        public AppExitType GetLastAppExitType()
        {
            return AppExitTypeLazy.Value;
        }

        public void MarkAppExitHandled(bool appCrashing)
        {
            // A crash observed by this process is stored as ObservedCrash; a handled exit is
            // stored as Normal.
            var appExitType = appCrashing ? AppExitType.ObservedCrash : AppExitType.Normal;
            // Registry failures here are not caught by the helper and reach the caller, unlike the
            // event log check time setter.
            appCrashRegistryHelper.SetLastAppExitValue(appExitType);
            return;
        }

        public Task<bool> ReportUnhandledAppCrashAsync(string id)
        {
            // Runs the event log and registry work on the thread pool; the result is true only
            // when at least one crash was reported, and false when there were none or anything
            // failed.
            return Task.Run(() =>
            {
                return ReportUnhandledAppCrashes(id);
            });
        }

        private bool ReportUnhandledAppCrashes(string id)
        {
            try
            {
                logger.Info(
                    $"{LogTag} ReportUnhandledAppCrashes starting..");
                // ToList materialises the lazy Select once, so the log is read a single time and
                // Any below checks the same items that were sent.
                var crashExceptions = GetExceptions().ToList();
                foreach (var crashException in crashExceptions)
                {
                    var data = ToStringStringDictionary(crashException.Data, id);
                    reportingService.HandledException(crashException, true, data);
                }

                // Reached only after every crash was sent; if anything above throws, the check
                // time stays put and the same span is scanned again on the next run.
                SetEventViewerReadNow();
                logger.Info(
                    $"{LogTag} ReportUnhandledAppCrashes done.");
                return crashExceptions.Any();
            }
            catch (Exception e)
            {
                logger.Error(e, $"{LogTag} Error in reporting unhandled exceptions");
                return false;
            }
        }

        /// <summary>
        /// Gets how the last app instance has exited.
        /// If not found, it assumes it has been closed cleanly, setting it to 'Normal' with no extra handling.
        /// Either way it sets the stored value to 'UnobservedCrash' for the current run; the event viewer
        /// check time is left for ReportUnhandledAppCrashes to advance.
        /// </summary>
        private AppExitType GetAppExitType()
        {
            if (!appCrashRegistryHelper.TryGetLastAppExitValue(out var exitType))
            {
                // A missing or unparsable marker counts as a clean exit, overriding the
                // UnobservedCrash fallback that the registry helper puts in the out value.
                exitType = AppExitType.Normal;
            }

            // The value is reset to UnobservedCrash for the current run, so a run that ends
            // without marking its exit is seen as unobserved next time.
            appCrashRegistryHelper.SetLastAppExitValue(AppExitType.UnobservedCrash);

            return exitType;
        }

        private IEnumerable<UnhandledAppCrashException> GetExceptions()
        {
            var lastReadTimeUtc = GetEventViewerLastReadTimeUtc();
            logger.Info(
                $"{LogTag} last event viewer read time: {lastReadTimeUtc}");
            var eventViewerErrors = eventViewerErrorProvider.GetErrors(lastReadTimeUtc);
            return eventViewerErrors.Select(error => ToException(error));
        }

        private UnhandledAppCrashException ToException(CfWinEventViewerError eventViewerError)
        {
            return new UnhandledAppCrashException
            {
                Data = {{"EventViewerDetails", eventViewerError.Details}}
            };
        }

        private DateTime GetEventViewerLastReadTimeUtc()
        {
            if (appCrashRegistryHelper.TryGetLastEventViewerCheckTime(out var time))
            {
                return time;
            }

            // With no stored time, look back two days; for example, on a first run at 10:00 UTC
            // the scan starts at 10:00 UTC two days earlier.
            return DateTime.UtcNow.Subtract(DefaultEventViewerCheckTimeFrame);
        }

        private void SetEventViewerReadNow()
        {
            // Passes local time; the setter converts it to UTC before storing, which matches the
            // UTC time the reader above expects.
            appCrashRegistryHelper.SetLastEventViewerCheckTime(DateTime.Now);
        }

        private Dictionary<string, string> ToStringStringDictionary(System.Collections.IDictionary keyValuePairs,
            string id)
        {
            var result = new Dictionary<string, string>();
            foreach (var key in keyValuePairs.Keys)
            {
                result[key.ToString()] = keyValuePairs[key].ToString();
            }

            // Written after Data is copied, so it replaces any Data entry that was also keyed Id.
            result["Id"] = id;
            return result;
        }
    }
}
