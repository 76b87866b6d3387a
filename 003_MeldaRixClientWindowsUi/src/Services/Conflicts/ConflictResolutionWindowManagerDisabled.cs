/*
 * Satisfies the conflict window manager contract with methods that do nothing, so show and close
 * requests for any remote action have no visible effect.
 */
using MeldaRix.Client.Windows.Cbfs.RemoteAction;

namespace MeldaRix.Client.Windows.Ui.Services.Conflicts
{
    public class ConflictResolutionWindowManagerDisabled : IConflictResolutionWindowManager
    {
        public void ShowResolutionWindowIfNotPresent(IRemoteAction remoteAction)
        {
        }

        public void ShowResolutionWindow(IRemoteAction remoteAction)
        {
        }

        public void CloseResolutionWindow(IRemoteAction remoteAction)
        {
        }
    }
}
