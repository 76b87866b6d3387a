/*
 * Keeps every live add-in connection together with the token source that stops it.
 * StartNewConnection builds and starts a connection and watches for its disconnect. Send
 * serialises a conflict once and writes it to every tracked connection. A disconnect cancels that
 * connection's token and stops tracking it, and StopConnections cancels and forgets them all.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MeldaRix.Client.Windows.Ui.IPC.Addin.Factory;
using MeldaRix.Client.Windows.Ui.IPC.Addin.Sender;

namespace MeldaRix.Client.Windows.Ui.IPC.Addin.Manager {
    public class IpcConnectionManager : IIpcConnectionManager {
        private readonly IAddinBidirectionalConnectionFactory bidirectionalConnectionFactory;

        /// <summary>
        /// Maps each started connection to the source whose token was passed to its Start.
        /// </summary>
        private readonly Dictionary<IAddinBidirectionalConnection, CancellationTokenSource> connectionTokenDict =
            new Dictionary<IAddinBidirectionalConnection, CancellationTokenSource>();

        public IpcConnectionManager(IAddinBidirectionalConnectionFactory bidirectionalConnectionFactory) {
            this.bidirectionalConnectionFactory = bidirectionalConnectionFactory;
        }

        public void StartNewConnection(string clientPipeName, string serverPipeName) {
            var source = new CancellationTokenSource();
            var connection = bidirectionalConnectionFactory.GetAddinBidirectionalConnection(clientPipeName, serverPipeName);
            // The connection is tracked before it starts, so Send can reach it as soon as its
            // sender loop runs.
            connectionTokenDict.Add(connection, source);
            connection.Start(source.Token);
            connection.Disconnected += DiscardUnusedConnections;
        }

        /// <summary>
        /// Only requests cancellation; it does not wait for the background loops to end.
        /// </summary>
        public void StopConnections() {
            foreach (var connectionTokenPair in connectionTokenDict) {
                connectionTokenPair.Value.Cancel();
            }
            connectionTokenDict.Clear();
        }

        /// <summary>
        /// With no tracked connections nothing is sent, and no error is raised.
        /// </summary>
        public void Send(ConflictMessage conflictMessage) {
            var json = JsonSerializer.FromConflict(conflictMessage);
            foreach (var connectionTokenPair in connectionTokenDict) {
                connectionTokenPair.Key.Send(json);
            }
        }

        /// <summary>
        /// The sender is the connection itself, because it re-raises its sides' events with this.
        /// TryGetValue makes the second disconnect of the same connection do nothing.
        /// </summary>
        private void DiscardUnusedConnections(object sender, EventArgs e) {
            var connection = (IAddinBidirectionalConnection)sender;
            if (connectionTokenDict.TryGetValue(connection, out var source)) {
                source.Cancel();
                connectionTokenDict.Remove(connection);
            }
        }
    }
}
