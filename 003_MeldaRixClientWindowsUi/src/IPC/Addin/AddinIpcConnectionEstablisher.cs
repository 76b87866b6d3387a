/*
 * Runs a background named-pipe server that lets an add-in ask for a dedicated IPC channel through
 * a short handshake. Start creates a fresh cancellation source and runs the accept loop on the
 * thread pool, and Stop cancels it and tells the connection manager to stop its connections. For
 * each client the loop reads a JSON {"message": ...} request and answers with a success or failure
 * token. On success it reads the add-in's own pipe name, derives a matching server pipe name,
 * starts the pair through the manager and sends that name back. All helpers share the single pipe
 * instance, so every read and write happens on the loop's one connected client.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Ui.IPC.Addin.Manager;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Windows.Util.Extensions;

namespace MeldaRix.Client.Windows.Ui.IPC.Addin
{
    public class AddinIpcConnectionEstablisher : IAddinIpcConnectionEstablisher
    {
        private static readonly string LogTag = "[AddinIpcConnectionEstablisher]";

        /// <summary>
        /// The three tokens are compared and sent as exact strings in the "message" field, so both
        /// ends must use identical values.
        /// </summary>
        private const string HandShakeRequest = "6B861DBC-F9A8-4D56-9CFA-A858A77DD4F1";
        private const string HandShakeSuccess = "E40975CC-8F8D-4475-AF7F-0C0206A357F0";
        private const string HandShakeFailure = "5A272709-D889-444E-802B-9D270120569F";

        private readonly ILogger logger;
        private readonly IIpcConnectionManager ipcManager;
        /// <summary>
        /// Created inside Run and reused for every client; each session ends with Disconnect so the
        /// same instance can wait again.
        /// </summary>
        private NamedPipeServerStream namedPipeServerStream;
        private CancellationTokenSource cancellationTokenSource;

        public AddinIpcConnectionEstablisher(ILogger logger, IIpcConnectionManager ipcManager)
        {
            this.logger = logger;
            this.ipcManager = ipcManager;
        }

        public void Start()
        {
            // A new source per Start lets a Start after Stop run a new loop; Stop needs Start to
            // have run first, since it cancels this source.
            cancellationTokenSource = new CancellationTokenSource();
            Task.Run(() => Run()).Forget(null);
        }

        public void Stop()
        {
            cancellationTokenSource.Cancel();
            ipcManager.StopConnections();
        }

        private async Task Run()
        {
            // The descriptor starts empty and receives just this one rule, full control for the
            // current user's SID, so the pipe is opened by that user's processes.
            PipeSecurity pipeSecurity = new PipeSecurity();
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                PipeAccessRule accessRule = new PipeAccessRule(identity.User, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow);
                pipeSecurity.AddAccessRule(accessRule);
            }

            // One server instance allows one client at a time; byte mode gives no message framing,
            // so each read simply takes what has arrived, up to 4096 bytes.
            namedPipeServerStream = new NamedPipeServerStream(
                "CFWIN",
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                4096,
                4096,
                pipeSecurity);

            logger.Trace($"{LogTag} CFWIN Add-in connection establisher created. Waiting for connection...");
            // Cancellation is observed only at the top of each iteration, that is, between client
            // sessions.
            while (!cancellationTokenSource.Token.IsCancellationRequested)
            {
                try
                {
                    // Blocks this thread-pool thread until a client connects.
                    namedPipeServerStream.WaitForConnection();
                    logger.Trace($"{LogTag} CFWIN Add-in connection establisher connected");

                    byte[] readBuffer = new byte[4096];
                    // The request must arrive in one read of at most 4096 bytes; if WaitUntil
                    // hands back a cancelled task, nothing is answered and the client is just
                    // disconnected.
                    var waitClientDataTask = await namedPipeServerStream.ReadAsync(readBuffer, 0, readBuffer.Length).WaitUntil(TimeSpan.FromSeconds(3));
                    if (!waitClientDataTask.IsCanceled)
                    {
                        int byteRead = await waitClientDataTask;
                        // ASCII decoding turns any byte above 127 into '?', so the token check
                        // works on plain ASCII text.
                        string data = Encoding.ASCII.GetString(readBuffer, 0, byteRead);
                        if (IsDataHandshakeMessage(data))
                        {
                            logger.Trace($"{LogTag} Handshake data received is correct. Expected: {HandShakeRequest}, Received: {data} ");
                            await HandleHandshakeSuccess();
                        }
                        else
                        {
                            logger.Trace($"{LogTag} Handshake data received is incorrect. Expected: {HandShakeRequest}, Received: {data}");
                            HandleHandshakeFailure();
                        }
                    }

                    // Ends the session on every normal path so the next WaitForConnection can
                    // accept a new client.
                    namedPipeServerStream.Disconnect();
                }
                catch (System.IO.IOException ioe)
                {
                    logger.Error($"{LogTag} Pipe is broken. Error message: {ioe.Message}");
                    // The pipe may already be unusable, so errors from this second Disconnect are
                    // swallowed and the loop waits for another client.
                    try
                    {
                        namedPipeServerStream.Disconnect();
                    }
                    catch (Exception e) when (e is InvalidOperationException || e is System.IO.IOException)
                    {
                    }
                }
                catch (InvalidOperationException ioe)
                {
                    // Logged only; the loop goes on to the next WaitForConnection.
                    logger.Error($"{LogTag} Pipe can not be established. Error message: {ioe.Message}");
                }
            }

            // Reached after cancellation; releases the pipe.
            namedPipeServerStream.Close();
            logger.Trace($"{LogTag} CFWin connection establisher for Addin communication is now closed.");            
        }

        /// <summary>
        /// Example: {"message":"&lt;request token&gt;"} returns true. Invalid JSON or a non-object
        /// root makes JObject.Parse throw a JsonException, a "message" holding an object or array
        /// makes the string cast throw ArgumentException, and a missing key yields null, which
        /// compares false.
        /// </summary>
        private bool IsDataHandshakeMessage(string data)
        {
            try
            {
                return (string)JObject.Parse(data)["message"] == HandShakeRequest;
            }
            catch (Exception e) when (e is JsonException || e is ArgumentException)
            {
                return false;
            }
        }

        private async Task HandleHandshakeSuccess()
        {
            var response = new JObject
            {
                { "message", HandShakeSuccess }
            };

            // The success token goes out first; the add-in's pipe name is read only after it.
            SendHandshakeResponse(response);
            (bool success, string addinServerName) = await TryGetAddinServerPipeName();
            // If the name never arrives or cannot be parsed, the session ends without starting a
            // connection or sending a server name.
            if (!success)
            {
                return;
            }

            // Example: an add-in name "Addin-7" gives "CFWIN-Server-Addin-7".
            var cfwinServerName = CreateCfwinServerPipeName(addinServerName);
            // The manager is told about the pair before the name is sent back to the add-in.
            ipcManager.StartNewConnection(addinServerName, cfwinServerName);
            SendCfwinServerPipeNameToAddin(cfwinServerName);
        }

        private void HandleHandshakeFailure()
        {
            var response = new JObject
            {
                { "message", HandShakeFailure }
            };

            SendHandshakeResponse(response);
        }

        private void SendHandshakeResponse(JObject msg)
        {
            string jsonStr = JsonConvert.SerializeObject(msg);
            var sendBuffer = Encoding.ASCII.GetBytes(jsonStr);
            namedPipeServerStream.Write(sendBuffer, 0, sendBuffer.Length);
            // Blocks until the client has read every written byte, so this reply is not merged
            // with the next write in byte mode.
            namedPipeServerStream.WaitForPipeDrain();
        }

        private async Task<(bool success, string pipeName)> TryGetAddinServerPipeName()
        {
            // Thrown outside the try, so this case propagates to Run instead of becoming (false,
            // null).
            if (namedPipeServerStream == null)
            {
                logger.Error($"{LogTag} Connection establisher stream has not been instantiated and validated");
                throw new InvalidOperationException("Connection establisher stream has not been instantiated and validated");
            }

            try
            {
                byte[] readBuffer = new byte[4096];
                // Same single-read, 3-second rule as the handshake request; any read or parse
                // exception below is logged and becomes (false, null).
                Task<int> waitClientDataTask = await namedPipeServerStream.ReadAsync(readBuffer, 0, readBuffer.Length).WaitUntil(TimeSpan.FromSeconds(3));
                if (!waitClientDataTask.IsCanceled)
                {
                    int byteRead = await waitClientDataTask;
                    string addinServerPipeName = (string) JObject.Parse(Encoding.ASCII.GetString(readBuffer, 0, byteRead))["message"];
                    return (true, addinServerPipeName);
                }
            }
            catch (Exception e)
            {
                logger.Error($"{LogTag} Error while getting addin pipe name. Error message: {e.ToString()}");
            }

            return (false, null);
        }

        private string CreateCfwinServerPipeName(string addinServerName)
        {
            return "CFWIN-Server-" + addinServerName;
        }

        private void SendCfwinServerPipeNameToAddin(string pipeName)
        {
            var msg = new JObject
            {
                { "message", pipeName }
            };

            var jsonStr = JsonConvert.SerializeObject(msg);
            var sendBuffer = Encoding.ASCII.GetBytes(jsonStr);
            namedPipeServerStream.Write(sendBuffer, 0, sendBuffer.Length);
            namedPipeServerStream.WaitForPipeDrain();
        }
    }
}
