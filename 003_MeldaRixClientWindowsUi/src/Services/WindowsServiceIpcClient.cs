/*
 * Sends commands from the UI to a local Windows service over a named pipe. A command is serialized
 * to JSON, and a fresh pipe is opened for each send. The client writes a handshake line, reads one
 * line back, and writes the JSON line only if the reply matches the expected response. Failures
 * are logged and swallowed, so callers get no sign of whether the command arrived.
 */
using System;
using System.IO;
using System.IO.Pipes;
using LitJson2;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// Members are serialized by name, so renaming one changes the "command" text the service
    /// receives.
    /// </summary>
    public enum CommandType
    {
        NotSet = 0,
        Sample = 1
    }

    public interface IWindowsServiceIpcClient
    {
        void SendSampleCommand(string path);
    }

    public class WindowsServiceIpcClient : IWindowsServiceIpcClient
    {
        private static readonly string LogTag = "[WindowsServiceIpcClient]";
        private const string PipeName = "VelvaNoService-CommandPipe";
        private const string HandshakeCode = "40FF555B-452C-44FD-8C2B-FE24D9CD4479";
        private const string HandshakeResponse = "156F243E-7703-47BB-BC5A-8C2A6DD4FEE1";
        private const int PipeConnectTimeout = 2000;

        private readonly ILogger logger;

        public WindowsServiceIpcClient(ILogger logger)
        {
            this.logger = logger;
        }

        public void SendSampleCommand(string path)
        {
            var jsonData = ConstructCommandJson(CommandType.Sample, path);
            SendJsonDataToWindowsService(jsonData);
        }

        private string ConstructCommandJson(CommandType commandType, string path)
        {
            // Builds one object with "command" set to the enum name, for example "Sample", and
            // "path" set to the given path.
            return new JsonData
            {
                ["command"] = commandType.ToString(),
                ["path"] = path
            }.ToJson();
        }

        private void SendJsonDataToWindowsService(string jsonData)
        {
            //Validate the json string passed to the function
            if (string.IsNullOrWhiteSpace(jsonData))
            {
                logger.Error(LogTag + " Invalid json data passed");
            }
            NamedPipeClientStream pipeClient = null;
            try
            {
                // The single-argument constructor targets a pipe on the local machine. Connect
                // throws TimeoutException if the server does not accept within 2000 ms, and the
                // catch below turns that into a logged early return.
                pipeClient = new NamedPipeClientStream(PipeName);
                logger.Debug(LogTag + " Connecting to windows service..");
                pipeClient.Connect(PipeConnectTimeout);
                logger.Debug(LogTag + " Connected to the windows service");
            }
            catch (Exception e)
            {
                logger.Error(e, LogTag + " Error in connecting to windows service");
                pipeClient?.Dispose();
                return;
            }

            try
            {
                var streamWriter = new StreamWriter(pipeClient);
                streamWriter.WriteLine(HandshakeCode);
                // The flush must come before the read, or the handshake may stay in the writer's
                // buffer while ReadLine blocks waiting for a reply.
                streamWriter.Flush();

                var streamReader = new StreamReader(pipeClient);
                string handshakeResponse = streamReader.ReadLine();
                // A pipe closed by the server makes ReadLine return null, which also fails this
                // comparison.
                if (handshakeResponse != HandshakeResponse)
                {
                    logger.Error(LogTag + " Invalid response from server for handshake: " + handshakeResponse);
                    return;
                }

                //Send the json to server
                streamWriter.WriteLine(jsonData);
                streamWriter.Flush();
            }
            catch (Exception e)
            {
                logger.Error(e, "Error in sending json to windows service");
            }
            finally
            {
                // This runs on every path after a successful connect, including the early return
                // on a bad handshake.
                pipeClient.Dispose();
            }
        }
    }
}
