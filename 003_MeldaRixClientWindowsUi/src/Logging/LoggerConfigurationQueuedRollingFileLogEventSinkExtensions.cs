/*
 * Adds a Serilog sink that queues log events and writes them in batches to size-limited rolling
 * files, by wiring a MessageTemplateTextFormatter and a RollingLogFileWriter into a
 * QueuedRollingFileLogEventSink.
 */
using Serilog;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Formatting.Display;
using System;
using System.IO.Abstractions;

namespace MeldaRix.Client.Windows.Ui.Logging
{
    public static class LoggerConfigurationQueuedRollingFileLogEventSinkExtensions
    {
        /// <summary>
        /// Lines read as a timestamp with milliseconds, a pipe, the rendered message, then any
        /// exception after the newline.
        /// </summary>
        const string DefaultOutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff}|{Message}{NewLine}{Exception}";

        /// <summary>
        /// capacity only sizes the queue's initial list, which still grows past it; maxFileSize
        /// (default 10 * 1024 * 1024 = 10,485,760) is compared against characters written, not
        /// bytes.
        /// </summary>
        public static LoggerConfiguration QueuedRollingFileLogEventSink(this LoggerSinkConfiguration loggerConfiguration,
                        string logPath,
                        string application,
                        int capacity = 1000 * 10,
                        int maxFileSize = 10 * 1024 * 1024,
                        string outputTemplate = DefaultOutputTemplate,
                        IFileSystem fileSystem = null,
                        IFormatProvider formatProvider = null)
        {
            var enrichingTextFormatter = new MessageTemplateTextFormatter(outputTemplate, formatProvider);
            // Passing a null fileSystem falls back to the real file system.
            RollingLogFileWriter fileWriter = new RollingLogFileWriter(logPath, application, maxFileSize, enrichingTextFormatter, fileSystem ?? new FileSystem());
            return loggerConfiguration.Sink(
                new QueuedRollingFileLogEventSink(capacity, fileWriter));
        }
    }
}
