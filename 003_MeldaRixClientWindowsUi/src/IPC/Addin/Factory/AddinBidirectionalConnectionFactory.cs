/*
 * Builds a two-way add-in connection from two pipe names. The sender connects to the first name
 * and the receiver serves the second. Both share the factory's logger, and the receiver also gets
 * the conflict detection service, which carries out commands from the add-in. Each call makes new
 * sender, receiver and connection objects that have not been started.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Ui.IPC.Addin.Receiver;
using MeldaRix.Client.Windows.Ui.IPC.Addin.Sender;

namespace MeldaRix.Client.Windows.Ui.IPC.Addin.Factory
{
    public class AddinBidirectionalConnectionFactory : IAddinBidirectionalConnectionFactory
    {
        private readonly ILogger logger;
        private readonly IConflictDetectionService conflictDetectionService;

        public AddinBidirectionalConnectionFactory(ILogger logger, IConflictDetectionService conflictDetectionService) {
            this.logger = logger;
            this.conflictDetectionService = conflictDetectionService;
        }

        /// <summary>
        /// Order matters: IpcConnectionManager passes its client pipe name here as the sender's and
        /// its server pipe name as the receiver's.
        /// </summary>
        public IAddinBidirectionalConnection GetAddinBidirectionalConnection(string senderPipeName, string receiverPipeName) {
            return new AddinBidirectionalConnection(GetAddinIpcSender(senderPipeName),
                GetAddinIpcReceiver(receiverPipeName, conflictDetectionService));
        }

        private IAddinIpcSender GetAddinIpcSender(string pipeName)
        {
            return new AddinIpcSender(logger, pipeName);
        }

        private IAddinIpcReceiver GetAddinIpcReceiver(string pipeName, IConflictDetectionService conflictDetectionService)
        {
            return new AddinIpcReceiver(logger, pipeName, conflictDetectionService);
        }
    }
}
