/*
 * Two-way add-in link: started with a cancellation token, it sends string messages and raises
 * Disconnected.
 */
using System;
using System.Threading;

namespace MeldaRix.Client.Windows.Ui.IPC.Addin
{
    public interface IAddinBidirectionalConnection
    {
        event EventHandler Disconnected;

        void Send(string message);

        void Start(CancellationToken cancellationToken);
    }
}
