using MeldaRix.Client.Windows.Cbfs.RemoteAction;

namespace MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution
{
    public partial class ConflictResolutionViewModelFactoryDisabled : IConflictResolutionViewModelFactory
    {
    }
}
