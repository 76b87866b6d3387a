/*
 * Exposes a single System.Diagnostics.Stopwatch through the IStopwatch interface. Each member
 * forwards straight to that one private instance, so its state is shared across all calls.
 */
using System;
using System.Diagnostics;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class StopwatchProvider : IStopwatch
    {
        private readonly Stopwatch interalStopwatch;

        public StopwatchProvider()
        {
            // A new Stopwatch starts stopped with zero elapsed time, so Start must be called
            // before any time is measured.
            this.interalStopwatch = new Stopwatch();
        }

        public void Start()
        {
            this.interalStopwatch.Start();
        }

        public void Stop()
        {
            this.interalStopwatch.Stop();
        }

        public void Reset()
        {
            this.interalStopwatch.Reset();
        }

        /// <summary>
        /// Restart zeroes the elapsed time and starts timing, whereas Reset zeroes it and leaves
        /// the stopwatch stopped.
        /// </summary>
        public void Restart()
        {
            this.interalStopwatch.Restart();
        }

        public long ElapsedMilliseconds
        {
            get
            {
                // Whole milliseconds only; the fraction is truncated.
                return this.interalStopwatch.ElapsedMilliseconds;
            }
        }

        public bool IsRunning
        {
            get
            {
                return this.interalStopwatch.IsRunning;
            }
        }

        public TimeSpan Elapsed
        {
           get { return this.interalStopwatch.Elapsed; }
        }
    }
}
