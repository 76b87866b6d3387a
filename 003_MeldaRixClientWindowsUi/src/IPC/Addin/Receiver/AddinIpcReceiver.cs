/*
 * Serves one end of the add-in link as a named pipe server that only the current Windows user may
 * access. Start stores the token and runs Run on a background task. Run waits for the add-in, then
 * reads one message at a time, and each non-empty message is handled by a new
 * AddinIpcCommandHandler on the thread pool. Handlers are not awaited, so several may run at once
 * and finish in any order. Their JsonEvent is re-raised from this receiver. When the loop ends
 * through cancellation, disconnect or a caught pipe error, the pipe closes and Disconnected is
 * raised.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Windows.Cbfs.Conflict;

namespace MeldaRix.Client.Windows.Ui.IPC.Addin.Receiver {
    public class AddinIpcReceiver : IAddinIpcReceiver
    {
        private static readonly string LogTag = "[AddinIpcReceiver]";
        private readonly ILogger logger;
        private readonly string pipeName;
        private readonly IConflictDetectionService conflictDetectionService;

        /// <summary>
        /// Checked only between reads, so a blocked Read or WaitForConnection keeps the loop alive
        /// until data or disconnect arrives.
        /// </summary>
        private CancellationToken cancellationToken;
        private NamedPipeServerStream namedPipeServerStream;

        public event EventHandler Disconnected;
        public event EventHandler<JsonEventArgs> JsonEvent;

        public AddinIpcReceiver(ILogger logger, string pipeName, IConflictDetectionService conflictDetectionService) {
            this.logger = logger;
            this.pipeName = pipeName;
            this.conflictDetectionService = conflictDetectionService;
            logger.Trace(LogTag + " Receiver created");
        }

        public void Start(CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
            Task.Run(() => Run()).Forget();
        }

        private void Run() {
            var pipeSecurity = new PipeSecurity();
            SecurityIdentifier currentUser;
            using (var identity = WindowsIdentity.GetCurrent()) {
                currentUser = identity.User;
            }
            // The one access rule grants full control to the current user only.
            var pipeAccessRule = new PipeAccessRule(currentUser, PipeAccessRights.FullControl, AccessControlType.Allow);
            pipeSecurity.AddAccessRule(pipeAccessRule);
            // Allows one server instance, so one add-in client per pipe name. Each write of the
            // add-in arrives as one message.
            namedPipeServerStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Message, PipeOptions.Asynchronous, 4096, 4096, pipeSecurity);
            try {
                logger.Trace(LogTag + " CFWIN Receiver for Addin communication with pipe name " + pipeName +
                             " is now waiting for connection.");
                // Blocks with no timeout and no token until a client connects.
                namedPipeServerStream.WaitForConnection();
                logger.Trace(LogTag + " CFWIN Receiver for Addin communication with pipe name " + pipeName + " is now connection.");
                while (!cancellationToken.IsCancellationRequested && namedPipeServerStream.IsConnected) {
                    var json = Read();
                    if (!string.IsNullOrEmpty(json)) {
                        // A new handler per message, since each handler holds the JSON it parsed.
                        var commandHandler = new AddinIpcCommandHandler(logger, json, conflictDetectionService);
                        commandHandler.JsonEvent += InvokeConfirmation;
                        // Fire-and-forget: the read loop goes on at once and does not see the
                        // handler's result.
                        Task.Run(() => commandHandler.Handle());
                    }
                }
            } catch (IOException e) {
                logger.Error(LogTag + " Pipe is broken. Error message: " + e.Message);
            }
            catch (InvalidOperationException e) {
                logger.Error(LogTag + " Pipe can not be established. Error message: " + e.Message);
            }
            
            // Runs whether the loop ended normally or through one of the two caught exceptions.
            namedPipeServerStream.Close();
            Disconnected?.Invoke(this, EventArgs.Empty);
            logger.Trace(LogTag + " CFWin receiver for Addin communication with pipe name " + pipeName + " is now closed.");
        }

        /// <summary>
        /// Re-raises with the receiver as sender, so AddinBidirectionalConnection can answer with a
        /// confirmation.
        /// </summary>
        private void InvokeConfirmation(object sender, JsonEventArgs e)
        {
            JsonEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Reads one whole message, in parts of up to 4096 bytes until the pipe marks it complete.
        /// Zero bytes gives an empty string, which the loop skips.
        /// </summary>
        private string Read()
        {
            // A 10000-byte message takes three reads of 4096, 4096 and 1808 bytes, and the last
            // one completes it.
            var bytes = new byte[4096];
            var message = new StringBuilder();
            int numberOfBytesRead;
            do
            {
                numberOfBytesRead = namedPipeServerStream.Read(bytes, 0, bytes.Length);
                // ASCII decoding turns any byte above 127 into '?', so the add-in must send ASCII.
                message.Append(Encoding.ASCII.GetString(bytes, 0, numberOfBytesRead));
            }
            while (numberOfBytesRead > 0 && !namedPipeServerStream.IsMessageComplete);

            return message.ToString();
        }
    }
}
