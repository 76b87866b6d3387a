// Stand-in for the product's drive engine: the context manager contract of MeldaRix.Client.Windows.Ui.ContextMenu.Context, which the engine's CbfsContextManager implements.
namespace MeldaRix.Client.Windows.Ui.ContextMenu.Context
{
    public interface IFuseContextManager
    {
    }
}
