using MeldaRix.Client.Windows.Cbfs.RemoteAction;

namespace MeldaRix.Client.Windows.Ui.Services.Conflicts
{
    /// <summary>
    /// Keeps one resolution window per conflicted action.
    /// </summary>
    public interface IConflictResolutionWindowManager
    {
        void ShowResolutionWindow(IRemoteAction remoteAction);

        void ShowResolutionWindowIfNotPresent(IRemoteAction remoteAction);

        void CloseResolutionWindow(IRemoteAction remoteAction);
    }
}
