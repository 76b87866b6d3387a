using System;
using System.Collections.Immutable;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// One batch of transfer status messages gathered by the aggregator.
    /// </summary>
    public class TransferMessageAggregationEventArgs : EventArgs
    {
        public TransferMessageAggregationEventArgs(ImmutableArray<TransferStatusMessage> items)
        {
            Items = items;
        }

        public ImmutableArray<TransferStatusMessage> Items { get; }
    }
}
