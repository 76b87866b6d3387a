/*
 * Buffers Serilog events in a list guarded by a SpinLock and writes them out in batches to a
 * rolling log file writer. A FlushLogQueue calls Flush every 10 seconds, and FlushQueue swaps the
 * buffered events out under the lock and writes them on a thread-pool task tracked in
 * pendingWrites. Dispose stops the timer, waits for those tasks, writes what is left on the
 * calling thread and then disposes the writer.
 */
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Logging
{
    public class QueuedRollingFileLogEventSink : ILogEventSink, IFlushQueue, IDisposable
    {
        private readonly IRollingLogFileWriter logFileWriter;
        private readonly FlushLogQueue flushQueue;

        private bool disposed;

        /// <summary>
        /// Chain of background writes; Dispose waits on it so the writer is not disposed while a
        /// batch is still being written.
        /// </summary>
        private Task pendingWrites = Task.CompletedTask;

        internal readonly List<LogEvent> LogEvents;

        /// <summary>
        /// SpinLock is a mutable struct, so this field must not be readonly, or Enter and Exit
        /// would act on copies.
        /// </summary>
        private System.Threading.SpinLock eventListLock;

        private Exception DisposedException()
        {
            return new ObjectDisposedException("QueuedRollingFileLogEventSink");
        }

        public QueuedRollingFileLogEventSink(int capacity, RollingLogFileWriter logFileWriter)
        {
            LogEvents = new List<LogEvent>(capacity);
            this.logFileWriter = logFileWriter;
            this.flushQueue = new FlushLogQueue(this, TimeSpan.FromSeconds(10));
        }

        public void Emit(LogEvent logEvent)
        {
            if (disposed)
            {
                throw DisposedException();
            }

            bool locked = false;
            try
            {
                eventListLock.Enter(ref locked);
                LogEvents.Add(logEvent);
            }
            finally
            {
                if (locked)
                    eventListLock.Exit();
            }
        }

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                flushQueue.Dispose();
                FlushQueue(true);
            }
        }

        public void Flush()
        {
            if (!disposed)
                FlushQueue();
        }

        private void FlushQueue(bool disposing = false)
        {
            List<LogEvent> queuedEvents = null;

            bool locked = false;
            try
            {
                eventListLock.Enter(ref locked);
                if (LogEvents.Count > 0)
                {
                    queuedEvents = new List<LogEvent>(LogEvents);
                    LogEvents.Clear();
                }
            }
            finally
            {
                if (locked)
                    eventListLock.Exit();
            }

            if (disposing)
                pendingWrites.Wait();

            if (queuedEvents != null)
            {
                if (disposing)
                {
                    WriteOutEvents(queuedEvents);
                    logFileWriter.Dispose();
                }
                else
                {
                    // Tasks from successive flushes may run at the same time, and the writer's own
                    // lock serializes their file access.
                    var write = Task.Run(() =>
                    {
                        WriteOutEvents(queuedEvents);
                    });
                    // The empty continuation completes even when a write faults, so pendingWrites
                    // never becomes faulted and the Wait in Dispose does not throw.
                    pendingWrites = Task.WhenAll(pendingWrites, write).ContinueWith(t => { });
                }
            }
            else
            {
                if (disposing)
                    logFileWriter.Dispose();
            }
        }

        private void WriteOutEvents(List<LogEvent> queuedEvents)
        {
            // Events are sorted by timestamp within this batch only.
            var events = queuedEvents.OrderBy(x => x.Timestamp).ToArray();
            logFileWriter.WriteMessageToLogFile(events);
        }
    }
}
