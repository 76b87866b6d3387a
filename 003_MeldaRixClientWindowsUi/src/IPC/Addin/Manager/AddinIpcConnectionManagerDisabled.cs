/*
 * Stands in when add-in messaging is off: it opens no pipes and drops every conflict message.
 */
using MeldaRix.Client.Windows.Ui.IPC.Addin.Sender;

namespace MeldaRix.Client.Windows.Ui.IPC.Addin.Manager
{
    public class AddinIpcConnectionManagerDisabled : IIpcConnectionManager
    {
        public void Send(ConflictMessage conflictMessage) { }
        public void StartNewConnection(string clientPipeName, string serverPipeName) { }
        public void StopConnections() { }
    }
}
