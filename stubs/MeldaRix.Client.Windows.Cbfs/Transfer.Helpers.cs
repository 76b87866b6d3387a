// Stand-in for the product's transfer helpers: MeldaRix.Client.Windows.Cbfs.Transfer.Helpers.
namespace MeldaRix.Client.Windows.Cbfs.Transfer.Helpers
{
    /// <summary>
    /// The settings of the aggregator that batches transfer status messages.
    /// </summary>
    public class TransferMessageAggregatorOptions
    {
    }
}
