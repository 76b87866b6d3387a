/*
 * Writes the application log through Serilog. The constructor builds one logger over a queued
 * rolling-file sink, and every public method funnels into Write, which checks the level against
 * the configured set before anything reaches Serilog. CloseLog swaps in a no-op logger, so
 * messages that arrive after closing are silently discarded rather than failing.
 */
using System;
using System.IO.Abstractions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Ui.Logging;
using Serilog;
using Serilog.Events;
using ILogger = MeldaRix.Api.Client.Logging.ILogger;

namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// The application log: messages whose level is in the configured set are queued and written
    /// to the rolling log files in the log folder, after the request id that
    /// ReportingService.PushRequestId puts in the log context.
    /// </summary>
    public class LoggingService : ILogger
    {
        /// <summary>
        /// Each line starts with a millisecond timestamp, the level as three upper-case letters
        /// such as "WRN", and the request id. Then come the message and the exception. The `:l`
        /// format writes string values without quotes.
        /// </summary>
        private const string OutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff}|{Level:u3}|{RequestId:l}{Message:l}{NewLine}{Exception}";

        /// <summary>
        /// Read on every write, not only at construction, so the level check follows the settings
        /// object's current LogLevel.
        /// </summary>
        private readonly ILogSettingsProvider logSettings;
        /// <summary>
        /// Not readonly: CloseLog replaces it with Logger.None.
        /// </summary>
        private Serilog.ILogger log;

        /// <summary>
        /// MinimumLevel.Verbose lets Serilog pass everything; the filtering by configured level
        /// happens in Write. Enrich.FromLogContext is what brings in the pushed request id.
        /// </summary>
        public LoggingService(ILogSettingsProvider logSettings, IFileSystem fileSystem)
        {
            this.logSettings = logSettings;
            // MaxFileLogSizeMB is converted to bytes: 10 becomes 10 * 1024 * 1024 = 10,485,760.
            this.log = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .Enrich.FromLogContext()
                .WriteTo.QueuedRollingFileLogEventSink(logSettings.Path, logSettings.LogFileNamePrefix,
                    maxFileSize: logSettings.MaxFileLogSizeMB * 1024 * 1024,
                    outputTemplate: OutputTemplate,
                    fileSystem: fileSystem)
                .CreateLogger();
        }

        public void Trace(string message) => Write(LogLevel.Trace, null, message);

        public void Trace(Exception exception, string message) => Write(LogLevel.Trace, exception, message);

        public void Debug(string message) => Write(LogLevel.Debug, null, message);

        public void Debug(Exception exception, string message) => Write(LogLevel.Debug, exception, message);

        public void Info(string message) => Write(LogLevel.Info, null, message);

        public void Info(Exception exception, string message) => Write(LogLevel.Info, exception, message);

        public void Warn(string message) => Write(LogLevel.Warn, null, message);

        public void Warn(Exception exception, string message) => Write(LogLevel.Warn, exception, message);

        public void Error(string message) => Write(LogLevel.Error, null, message);

        /// <summary>
        /// The exception's own message is used as the text; a null exception gives a null message.
        /// </summary>
        public void Error(Exception exception) => Write(LogLevel.Error, exception, exception?.Message);

        public void Error(Exception exception, string message) => Write(LogLevel.Error, exception, message);

        public void Fatal(Exception exception, string message) => Write(LogLevel.Fatal, exception, message);

        /// <summary>
        /// Writes out what is still queued and closes the log file; later messages are dropped.
        /// </summary>
        public void CloseLog()
        {
            // The current logger is kept aside and replaced before it is disposed, so a write
            // racing with CloseLog lands on the no-op logger instead of a disposed one.
            var closing = this.log;
            this.log = Serilog.Core.Logger.None;
            (closing as IDisposable)?.Dispose();
        }

        private void Write(LogLevel level, Exception exception, string message)
        {
            // LogLevel is treated as a set of flags. A call passes only if its level shares a bit
            // with the configured set, so a set holding Error and Fatal drops a Warn call.
            if ((this.logSettings.LogLevel & level) == 0)
            {
                return;
            }

            // The message is passed as a property of a fixed template, so braces in the text are
            // not parsed as template holes.
            this.log.Write(ToEventLevel(level), exception, "{Text:l}", message);
        }

        /// <summary>
        /// Maps the client's levels onto Serilog's, with Trace becoming Verbose.
        /// </summary>
        private static LogEventLevel ToEventLevel(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Trace:
                    return LogEventLevel.Verbose;
                case LogLevel.Debug:
                    return LogEventLevel.Debug;
                case LogLevel.Info:
                    return LogEventLevel.Information;
                case LogLevel.Warn:
                    return LogEventLevel.Warning;
                case LogLevel.Error:
                    return LogEventLevel.Error;
                // Fatal and any value not listed above are written as Fatal.
                default:
                    return LogEventLevel.Fatal;
            }
        }
    }
}
