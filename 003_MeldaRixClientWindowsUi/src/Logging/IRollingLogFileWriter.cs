using System;
using Serilog.Events;

namespace MeldaRix.Client.Windows.Ui.Logging
{
    /// <summary>
    /// Writes log events to a file that rolls over at a size limit.
    /// </summary>
    public interface IRollingLogFileWriter : IDisposable
    {
        void WriteMessageToLogFile(LogEvent[] logEvents);
    }
}
