/*
 * Pulls error-level entries from the Application event log, from the Application Error and .NET
 * Runtime sources, and keeps those whose description mentions the app's executable name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Ui.Services.EventLog;

namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    public class EventViewerCfWinErrorProvider : IEventViewerCfWinErrorProvider
    {
        private readonly IEventLogService eventLogService;
        private readonly ILogger logger;
        private const string LogTag = "[EventViewerCfWinErrorProvider]";
        
        public EventViewerCfWinErrorProvider(IEventLogService eventLogService, ILogger logger)
        {
            this.eventLogService = eventLogService;
            this.logger = logger;
        }
        
        public IReadOnlyCollection<CfWinEventViewerError> GetErrors(DateTime lastReadTimeUtc)
        {
            var response = new List<CfWinEventViewerError>();
            var eventCount = 0;
            try
            {
                // The lookback span is now minus the last read time; for example, a last read two
                // days ago reads roughly the past two days of entries.
                var logs = eventLogService.ReadLogs("Application", DateTime.UtcNow - lastReadTimeUtc, EventSource.ApplicationError | EventSource.DotNetRuntime, StandardEventLevel.Error);

                if (logs == null)
                {
                    // A null result from the log service yields an empty list rather than an
                    // error.
                    return response;
                }

                foreach (var systemLog in logs)
                {
                    eventCount++;
                    if (systemLog.Description.Contains("VelvaNo.exe"))
                    {
                        response.Add(new CfWinEventViewerError
                        {
                            Details = systemLog.Description,
                            ErrorTime = systemLog.CreationTime
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // Read failures are logged and not thrown; entries collected before the failure
                // are still returned.
                logger.Error("Error while reading the event logs: " + e.Message);
            }

            // The count covers every entry enumerated, whether or not it matched.
            logger.Info($"{LogTag} Enumerated: {eventCount} total entries and returning {response.Count} cfwin entries");
            return response;
        }
    }
}
