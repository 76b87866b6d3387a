using MeldaRix.Client.Windows.Cbfs.RemoteAction;

namespace MeldaRix.Client.Windows.Ui.Services.Conflicts
{
    /// <summary>
    /// Picks the title and message shown for a conflicted action.
    /// </summary>
    public interface IConflictMessageDecider
    {
        string GetMessage(IRemoteAction conflictedAction);

        string GetTitle(IRemoteAction conflictedAction);
    }
}
