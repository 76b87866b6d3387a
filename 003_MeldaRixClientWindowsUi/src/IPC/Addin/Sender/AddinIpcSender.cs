/*
 * Sends text to the add-in over a named pipe client on the local machine. Send may be called from
 * any thread: it queues the text and signals the background loop. Run connects, blocking until the
 * server exists. Then, each time it is signalled, it writes every queued message in order as ASCII
 * bytes and waits for the pipe to drain. Messages sent before the connection is made stay queued.
 * Any exception ends the loop, closes the pipe and raises Disconnected.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Extensions;

namespace MeldaRix.Client.Windows.Ui.IPC.Addin.Sender {
    public class AddinIpcSender : IAddinIpcSender
    {
        private static readonly string LogTag = "[AddinIpcSender]";
        private readonly ILogger logger;
        private readonly string pipeName;

        /// <summary>
        /// Auto-reset, so several quick Sends may wake the loop only once; the inner drain loop
        /// still sends all of them.
        /// </summary>
        private readonly AutoResetEvent waitHandle = new AutoResetEvent(initialState: false);
        private CancellationToken cancellationToken;
        private NamedPipeClientStream namedPipeClientStream;
        /// <summary>
        /// Thread-safe queue, because Send and Run run on different threads.
        /// </summary>
        private readonly ConcurrentQueue<string> messages = new ConcurrentQueue<string>();

        public event EventHandler Disconnected;

        public AddinIpcSender(ILogger logger, string pipeName)
        {
            this.logger = logger;
            this.pipeName = pipeName;
            logger.Trace(LogTag + "-" + pipeName + " CFWin sender created");
        }

        public void Start(CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
            Task.Run(() => Run()).Forget();
        }

        public void Send(string message)
        {
            // The message is queued before signalling, so the loop finds it when it wakes.
            messages.Enqueue(message);
            waitHandle.Set();
        }

        private void Run()
        {
            try {
                namedPipeClientStream = new NamedPipeClientStream(".", pipeName,
                    PipeDirection.InOut, PipeOptions.None);
                logger.Trace(LogTag + " CFWin sender for Addin communication is now waiting for connection");
                // Blocks with no timeout until the named server pipe accepts.
                namedPipeClientStream.Connect();
                logger.Trace(LogTag + " CFWin sender for Addin communication is now connected");

                while (!cancellationToken.IsCancellationRequested && namedPipeClientStream.IsConnected)
                {
                    // Cancellation is seen only after this wait returns, that is after the next
                    // Send.
                    waitHandle.WaitOne();
                    string next;
                    while (messages.TryDequeue(out next))
                    {
                        SendMessage(next);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(LogTag + " Error while running sender. Message: " + e.Message);
            }
            
            namedPipeClientStream.Close();
            Disconnected?.Invoke(this, EventArgs.Empty);
            logger.Trace(LogTag + " CFWin sender for Addin communication is now closed");
        }

        /// <summary>
        /// Each Write goes out as one message to the receiver's message-mode pipe. WaitForPipeDrain
        /// holds the loop until the other end has read it.
        /// </summary>
        private void SendMessage(string message)
        {
            var bytes = Encoding.ASCII.GetBytes(message);
            namedPipeClientStream.Write(bytes, 0, bytes.Length);
            namedPipeClientStream.WaitForPipeDrain();
        }
    }
}
