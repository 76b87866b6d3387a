/*
 * Reads error-level entries that the Application Error and .NET Runtime sources wrote to the
 * Windows Application event log, from the given UTC time up to now. It keeps only those whose
 * description contains VelvaNo.exe. Failures are logged rather than thrown, so callers get a list
 * that may be empty.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Ui.Services.EventLog;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;

namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    public class EventViewerCfWinErrorProvider : IEventViewerCfWinErrorProvider
    {
        private static readonly string LogTag = "[EventViewerCfWinErrorProvider]";
        private readonly IEventLogService eventLogService;
        private readonly ILogger logger;

        public EventViewerCfWinErrorProvider(IEventLogService eventLogService, ILogger logger)
        {
            this.eventLogService = eventLogService;
            this.logger = logger;
        }

        public IReadOnlyCollection<CfWinEventViewerError> GetErrors(DateTime lastReadTimeUtc)
        {
            var errors = new List<CfWinEventViewerError>();
            var i = 0;
            try
            {
                // The lookback is passed as a duration. For example, a lastReadTimeUtc 48 hours
                // before UtcNow reads the last 48 hours of entries.
                var logs = eventLogService.ReadLogs("Application", DateTime.UtcNow - lastReadTimeUtc, EventSource.ApplicationError | EventSource.DotNetRuntime, StandardEventLevel.Error);

                if (logs is null)
                {
                    return errors;
                }

                // Every enumerated entry is counted for the summary log, and the substring match
                // is case-sensitive. If enumeration throws midway, the entries matched so far are
                // still returned.
                foreach (var log in logs)
                {
                    i++;
                    if (log.Description.Contains("VelvaNo.exe"))
                    {
                        errors.Add(new CfWinEventViewerError
                        {
                            Details = log.Description,
                            ErrorTime = log.CreationTime,
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error while reading the event logs: " + ex.Message);
            }

            logger.Info($"{LogTag} Enumerated: {i} total entries and returning {errors.Count} cfwin entries");

            return errors;
        }
    }
}
