// Stand-in for the MeldaRix API client library: logging and timing (MeldaRix.Api.Client.Logging).
using System;

namespace MeldaRix.Api.Client.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Trace = 1 << 0,
        Debug = 1 << 1,
        Info = 1 << 2,
        Warn = 1 << 3,
        Error = 1 << 4,
        Fatal = 1 << 5
    }

    public interface ILogger
    {
        void Trace(string message);
        void Trace(Exception exception, string message);
        void Debug(string message);
        void Debug(Exception exception, string message);
        void Info(string message);
        void Info(Exception exception, string message);
        void Warn(string message);
        void Warn(Exception exception, string message);
        void Error(string message);
        void Error(Exception exception);
        void Error(Exception exception, string message);
        void Fatal(Exception exception, string message);
    }

    public interface ILogSettingsProvider
    {
        LogLevel LogLevel { get; }
        int MaxFileLogSizeMB { get; }
        int MaxNumZipFiles { get; }
        int MaxLogFiles { get; }
        string Path { get; }
        string LogFileNamePrefix { get; }
    }

    public interface IStopwatch
    {
        long ElapsedMilliseconds { get; }
        bool IsRunning { get; }
        TimeSpan Elapsed { get; }

        void Start();
        void Stop();
        void Reset();
        void Restart();
    }

    /// <summary>
    /// Builds the stopwatches the client times its requests with, of the type the app registers.
    /// </summary>
    public static class StopwatchFactory
    {
        private static Func<IStopwatch> create;

        public static void RegisterStopwatch<T>() where T : IStopwatch, new()
        {
            create = () => new T();
        }

        public static IStopwatch Create()
        {
            return create?.Invoke() ?? throw new InvalidOperationException("No stopwatch registered.");
        }
    }
}
