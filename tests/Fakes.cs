using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;

namespace BackEnd.Tests
{
    /// <summary>
    /// Keeps the errors logged; the rest is dropped.
    /// </summary>
    internal class Log : ILogger
    {
        public ConcurrentQueue<string> Errors { get; } = new ConcurrentQueue<string>();

        public void Error(string message) => Errors.Enqueue(message);
        public void Error(Exception exception) => Errors.Enqueue(exception?.Message);
        public void Error(Exception exception, string message) => Errors.Enqueue(message);
        public void Fatal(Exception exception, string message) => Errors.Enqueue(message);
        public void Trace(string message) { }
        public void Trace(Exception exception, string message) { }
        public void Debug(string message) { }
        public void Debug(Exception exception, string message) { }
        public void Info(string message) { }
        public void Info(Exception exception, string message) { }
        public void Warn(string message) { }
        public void Warn(Exception exception, string message) { }
    }

    /// <summary>
    /// Runs the work at once, on the calling thread.
    /// </summary>
    internal class Dispatcher : IUIDispatcherService
    {
        public void CheckBeginInvokeOnUI(Action action) => action();

        public void CheckBeginInvokeOnUI(Action action, UiDispatcherPriority priority) => action();
    }

    /// <summary>
    /// Keeps the analytics events sent and the exceptions reported; the rest is dropped.
    /// </summary>
    internal class Reporting : IReportingService
    {
        public ConcurrentQueue<EventAction> Events { get; } = new ConcurrentQueue<EventAction>();

        public ConcurrentQueue<(Exception exception, bool isFatal, Dictionary<string, string> data)> Exceptions { get; } =
            new ConcurrentQueue<(Exception exception, bool isFatal, Dictionary<string, string> data)>();

        public string[] Actions => Events.Select(e => e.Action).ToArray();

        public string RequestId => null;

        public void SendEvent(EventAction action) => Events.Enqueue(action);

        public IDisposable PushRequestId(string suffix) => null;
        public void SetMetadataForSession(CustomDimension key, string value) { }
        public void LeaveBreadcrumb(string breadcrumb) { }
        public void HandledException(Exception exception, bool isFatal = false, Dictionary<string, string> extraLogData = null) => Exceptions.Enqueue((exception, isFatal, extraLogData));
        public void SendView(AnalyticsPage screenName) { }
        public void StartTiming(EventTiming key) { }
        public TimeSpan? StopAndSendTiming(EventTiming key) => null;
        public Task<string> SendLogsAsync(string shareId, bool isFatal, string description, string appVersion, string logId = null) => Task.FromResult<string>(null);
        public void Dispose() { }
    }

    /// <summary>
    /// Log options with the folder a test names.
    /// </summary>
    internal class LogSettingsProbe : ILogSettingsProvider
    {
        public LogSettingsProbe(string path)
        {
            Path = path;
        }

        public LogLevel LogLevel => LogLevel.Info | LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;
        public int MaxFileLogSizeMB => 10;
        public int MaxNumZipFiles => 15;
        public int MaxLogFiles => 8;
        public string Path { get; }
        public string LogFileNamePrefix => "VelvaNo";
    }
}
