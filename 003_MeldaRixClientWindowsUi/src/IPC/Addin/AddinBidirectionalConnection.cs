/*
 * Joins one add-in sender and one receiver into a single two-way link. Either side disconnecting
 * raises this object's Disconnected with the connection itself as sender, which
 * IpcConnectionManager relies on when it casts. Each JsonEvent from the receiver is answered by
 * sending a command/path JSON back through the sender.
 */
using System;
using System.Threading;
using MeldaRix.Client.Windows.Ui.IPC.Addin.Receiver;
using MeldaRix.Client.Windows.Ui.IPC.Addin.Sender;

namespace MeldaRix.Client.Windows.Ui.IPC.Addin
{
    public class AddinBidirectionalConnection : IAddinBidirectionalConnection
    {
        private readonly IAddinIpcSender sender;
        private readonly IAddinIpcReceiver receiver;
        public event EventHandler Disconnected;

        public AddinBidirectionalConnection(IAddinIpcSender sender, IAddinIpcReceiver receiver)
        {
            this.sender = sender;
            this.receiver = receiver;
        }

        public void Start(CancellationToken cancellationToken)
        {
            // Both sides start their own background loops, so Start returns at once.
            sender.Start(cancellationToken);
            receiver.Start(cancellationToken);
            sender.Disconnected += InvokeDisconnect;
            receiver.Disconnected += InvokeDisconnect;
            receiver.JsonEvent += SendConfirmation;
        }

        public void Send(string message)
        {
            sender.Send(message);
        }

        private void InvokeDisconnect(object sender, EventArgs e)
        {
            // Can fire twice, once for each side, for the same connection.
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        private void SendConfirmation(object sender, JsonEventArgs e)
        {
            Send(JsonSerializer.FromCommand(e.Command, e.FilePath));
        }
    }
}
