/*
 * Manages add-in pipe connections: starts one for a client and server pipe name pair, sends
 * conflict messages, and stops the connections.
 */
using MeldaRix.Client.Windows.Ui.IPC.Addin.Sender;

namespace MeldaRix.Client.Windows.Ui.IPC.Addin.Manager
{
    public interface IIpcConnectionManager
    {
        void StartNewConnection(string clientPipeName, string serverPipeName);

        void Send(ConflictMessage conflictMessage);

        void StopConnections();
    }
}
