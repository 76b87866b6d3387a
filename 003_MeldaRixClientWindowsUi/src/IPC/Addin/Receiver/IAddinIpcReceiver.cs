/*
 * Add-in pipe receiver started with a cancellation token; it raises JsonEvent carrying JSON data
 * and raises Disconnected.
 */
using MeldaRix.Client.Windows.Ui.IPC.Addin.Sender;
using System;
using System.Threading;

namespace MeldaRix.Client.Windows.Ui.IPC.Addin.Receiver
{
    public interface IAddinIpcReceiver
    {
        event EventHandler Disconnected;

        event EventHandler<JsonEventArgs> JsonEvent; 

        void Start(CancellationToken cancellationToken);
    }
}
