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
    }

    /// <summary>
    /// Takes the type of stopwatch the client times its requests with.
    /// </summary>
    public static class StopwatchFactory
    {
        public static void RegisterStopwatch<T>() where T : IStopwatch, new()
        {
            // The in-memory client times no requests.
        }
    }
}
