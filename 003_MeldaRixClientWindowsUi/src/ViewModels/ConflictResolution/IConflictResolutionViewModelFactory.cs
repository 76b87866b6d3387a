using MeldaRix.Client.Windows.Cbfs.RemoteAction;

namespace MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution
{
    /// <summary>
    /// Builds the view model of the resolution window for a conflicted action.
    /// </summary>
    public interface IConflictResolutionViewModelFactory
    {
        ConflictResolutionViewModelBase GetViewModel(IRemoteAction conflictedAction);
    }
}
