using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;

namespace MeldaRix.Client.Windows.Ui.Services.EventLog
{
    /// <summary>
    /// Reads entries of a Windows event log, most recent first.
    /// </summary>
    public interface IEventLogService
    {
        IEnumerable<EventLog> ReadLogs(string logName, TimeSpan howOld, EventSource eventSources, params StandardEventLevel[] eventLevels);
    }
}
