/*
 * Calls IFlushQueue.Flush on a System.Timers.Timer at a fixed interval until disposed.
 */
using System;
using System.Timers;

namespace MeldaRix.Client.Windows.Ui.Logging
{
    public class FlushLogQueue : IDisposable
    {
        bool disposed = false;
        IFlushQueue flushQueue;
        Timer timer;

        public FlushLogQueue(IFlushQueue flushQueue, TimeSpan interval)
        {
            this.flushQueue = flushQueue;
            timer = new Timer(interval.TotalMilliseconds);
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        /// <summary>
        /// The timer is stopped during each flush and restarted only while not disposed, so flushes
        /// never overlap and each interval counts from the end of the previous flush.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            timer.Stop();
            flushQueue?.Flush();
            if (!disposed)
            {
                timer.Start();
            }
        }

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                timer.Dispose();
            }
        }
    }
}
