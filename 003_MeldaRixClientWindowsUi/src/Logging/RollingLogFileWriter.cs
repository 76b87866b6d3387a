/*
 * Writes formatted Serilog events to a log file and starts a new file when the next message would
 * push the running size past maxFileSize. The constructor opens the first file.
 * WriteMessageToLogFile formats each event, rolls over when needed and flushes once per batch, all
 * under fileLock, which Dispose also takes before closing the stream. Failures are swallowed
 * throughout, so logging errors never reach callers.
 */
using Serilog.Events;
using Serilog.Formatting;
using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Text;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Logging
{
    public class RollingLogFileWriter : IRollingLogFileWriter, IDisposable
    {
        private readonly string logPath;
        private readonly string application;
        private Stream fileStream;
        private StreamWriter streamWriter;
        private readonly int maxFileSize;

        protected bool disposed = false;
        private readonly object fileLock = new object();
        private readonly ITextFormatter textFormatter;
        private readonly IFileSystem fileSystem;

        /// <summary>
        /// Opens a file right away; if that fails, fileStream stays null and each later batch ends
        /// in the exception handlers without writing.
        /// </summary>
        public RollingLogFileWriter(string logPath, string application, int maxFileSize, ITextFormatter textFormatter, IFileSystem fileSystem)
        {
            this.logPath = logPath;
            this.application = application;
            this.maxFileSize = maxFileSize;
            this.textFormatter = textFormatter;
            this.fileSystem = fileSystem;
            CreateLogFile();
        }

        public virtual void WriteMessageToLogFile(LogEvent[] logEvents)
        {
            if (logEvents == null || disposed)
            {
                return;
            }
            try
            {
                var builder = new StringBuilder();
                var stringWriter = new StringWriter(builder);
                lock (fileLock)
                {
                    // Rechecked inside the lock because Dispose sets the flag before it waits for
                    // the lock.
                    if (disposed) return;

                    // The stream length is accurate here because every batch ends with a flush.
                    long currentSize = fileStream.Length;
                    // A batch larger than 16 * 1024 = 16,384 events gets a warning line first.
                    if (logEvents.Length > 1024 * 16)
                    {
                        // We are very very far behind and trying to log too much
                        string message = $"Warning: logger work batch size {logEvents.Length}\n";
                        currentSize += WriteMessage(message);
                    }
                    foreach (var logEvent in logEvents)
                    {
                        // Lets a Dispose that is waiting on the lock cut a long batch short.
                        if (disposed) break;

                        builder.Clear();
                        textFormatter.Format(logEvent, stringWriter);
                        var message = builder.ToString();
                        // With maxFileSize 10,485,760, currentSize 10,485,700 and a 100-character
                        // message, 10,485,800 exceeds the limit, so the message opens a new file;
                        // a message longer than the limit is still written whole to a fresh file.
                        if (currentSize + message.Length > maxFileSize)
                        {
                            CloseCurrentLogFile();
                            CreateLogFile();
                            currentSize = 0;
                        }
                        currentSize += WriteMessage(message);
                    }
                    if (!disposed) streamWriter.Flush();
                }
            }
            catch (IOException)
            {
                // Ignore this failure
            }
            catch (Exception)
            {
                // Ignore this failure
            }
        }

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                lock (fileLock)
                {
                    CloseStream(streamWriter, fileStream);
                    streamWriter = null;
                    fileStream = null;
                }
            }
        }

        /// <summary>
        /// Returns the characters written, or 0 if the write fails, so a failed write does not
        /// count toward the size.
        /// </summary>
        private int WriteMessage(string message)
        {
            try
            {
                streamWriter.Write(message);
                return message.Length;
            }
            catch
            {
                return 0;
            }
        }

        private string CreateLogFileName()
        {
            // The name is the application, the process id, an underscore and the local time to the
            // second, so separate processes get separate files.
            string dateString = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string filename = $"{application}{Process.GetCurrentProcess().Id}_{dateString}.log";
            string filepath = Path.Combine(logPath, filename);
            return filepath;
        }

        private void CreateLogFile()
        {
            try
            {
                string fileName = CreateLogFileName();
                // FileMode.Create replaces any file with the same name, and FileShare.Read | Write
                // lets other processes read the log while it is open.
                fileStream = fileSystem.File.Open(fileName, System.IO.FileMode.Create, FileAccess.ReadWrite, FileShare.Write | FileShare.Read);
                streamWriter = new StreamWriter(fileStream);
            }
            // On failure to create file (eg path does not exist) just silently do nothing
            catch
            {
            }
        }

        private void CloseCurrentLogFile()
        {
            // The fields are detached first so the caller can open a new file at once, while
            // flushing and closing the old one runs on the thread pool outside fileLock.
            var writerToClose = streamWriter;
            streamWriter = null;
            var streamToClose = fileStream;
            fileStream = null;

            Task.Run(() =>
            {
                CloseStream(writerToClose, streamToClose);
            });
        }

        private void CloseStream(StreamWriter writer, Stream stream)
        {
            writer?.Flush();
            writer?.Dispose();
            stream?.Dispose();
        }
    }
}
