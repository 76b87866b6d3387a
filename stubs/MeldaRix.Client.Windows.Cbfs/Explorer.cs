// Stand-in for the product's Explorer integration: MeldaRix.Client.Windows.Cbfs.Explorer.
namespace MeldaRix.Client.Windows.Cbfs.Explorer
{
    public interface IExplorerNotifier
    {
    }

    public class ExplorerNotifier : IExplorerNotifier
    {
    }
}
