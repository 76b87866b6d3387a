using MeldaRix.Client.Windows.Cbfs.RemoteAction;

namespace MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution
{
    public partial class ConflictResolutionViewModelFactoryDisabled : IConflictResolutionViewModelFactory
    {
        /// <summary>
        /// Conflict resolution is off, so no action gets a view model.
        /// </summary>
        public ConflictResolutionViewModelBase GetViewModel(IRemoteAction conflictedAction)
        {
            return null;
        }
    }
}
