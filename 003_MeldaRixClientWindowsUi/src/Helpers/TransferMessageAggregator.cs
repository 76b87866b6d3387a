/*
 * Buffers transfer status messages from the messenger under a lock. On a one-second timer it swaps
 * the buffer out for a batch raised through AggregationAvailable. Start and Stop share the
 * registration and the timer, and Stop also flushes what is left, so messages received before
 * stopping still get delivered.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// Collects transfer status messages while started and hands them on in one batch per
    /// interval; an interval with no messages raises nothing.
    /// </summary>
    public class TransferMessageAggregator : ITransferMessageAggregator
    {
        private static readonly TimeSpan AggregationInterval = TimeSpan.FromSeconds(1);

        private readonly IMessenger messenger;
        private readonly List<TransferStatusMessage> pending = new List<TransferStatusMessage>();
        private readonly object pendingLock = new object();
        private Timer timer;

        public TransferMessageAggregator(IMessenger messenger)
        {
            this.messenger = messenger;
        }

        public event EventHandler<TransferMessageAggregationEventArgs> AggregationAvailable;

        public void Start()
        {
            // Stopping first drops any earlier registration and timer, so calling Start twice
            // neither registers twice nor leaves a second timer running.
            Stop();
            messenger.Register<TransferStatusMessage>(this, HandleTransferStatusMessage);
            // Timer flushes run on thread-pool threads, so handlers may be called off the UI
            // thread.
            timer = new Timer(_ => Flush(), null, AggregationInterval, AggregationInterval);
        }

        public void Stop()
        {
            messenger.Unregister<TransferStatusMessage>(this);
            timer?.Dispose();
            timer = null;
            Flush();
        }

        private void HandleTransferStatusMessage(TransferStatusMessage message)
        {
            lock (pendingLock)
            {
                pending.Add(message);
            }
        }

        private void Flush()
        {
            ImmutableArray<TransferStatusMessage> batch;
            lock (pendingLock)
            {
                if (pending.Count == 0)
                {
                    return;
                }

                batch = pending.ToImmutableArray();
                pending.Clear();
            }

            // The event is raised outside the lock, so slow handlers do not block new messages
            // from being added.
            AggregationAvailable?.Invoke(this, new TransferMessageAggregationEventArgs(batch));
        }
    }
}
