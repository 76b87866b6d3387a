/*
 * Add-in pipe sender started with a cancellation token; it sends strings and raises Disconnected.
 */
using System;
using System.Threading;

namespace MeldaRix.Client.Windows.Ui.IPC.Addin.Sender
{
    public interface IAddinIpcSender
    {
        event EventHandler Disconnected;

        void Start(CancellationToken cancellationToken);
        void Send(string message);
    }
}
