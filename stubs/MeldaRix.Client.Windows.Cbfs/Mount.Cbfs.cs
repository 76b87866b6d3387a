// Stand-in for the product's CBFS context manager: MeldaRix.Client.Windows.Cbfs.Mount.Cbfs.
using MeldaRix.Client.Windows.Ui.ContextMenu.Context;

namespace MeldaRix.Client.Windows.Cbfs.Mount.Cbfs
{
    public class CbfsContextManager : IFuseContextManager
    {
    }
}
