/*
 * Aggregates transfer messages and raises AggregationAvailable; Start and Stop control when it
 * runs.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public interface ITransferMessageAggregator
    {
        event EventHandler<TransferMessageAggregationEventArgs> AggregationAvailable;

        void Stop();

        void Start();
    }
}
