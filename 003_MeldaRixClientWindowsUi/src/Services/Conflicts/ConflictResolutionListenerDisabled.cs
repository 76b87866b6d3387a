/*
 * Start and Stop do nothing, so this listener never reacts to anything.
 */
namespace MeldaRix.Client.Windows.Ui.Services.Conflicts
{
    public class ConflictResolutionListenerDisabled : IConflictResolutionListener
    {
        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
