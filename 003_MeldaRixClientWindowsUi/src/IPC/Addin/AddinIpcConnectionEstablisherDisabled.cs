/*
 * No-op version of the add-in handshake interface: Start and Stop do nothing and no pipe is
 * opened.
 */
namespace MeldaRix.Client.Windows.Ui.IPC.Addin
{
    public class AddinIpcConnectionEstablisherDisabled : IAddinIpcConnectionEstablisher
    {
        public void Start()
        {
            // Do nothing.
        }

        public void Stop()
        {
            // Do nothing.
        }
    }
}
