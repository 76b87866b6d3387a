/*
 * Serves one IPC connection, identified by an integer handle: a handshake first, then a loop that
 * receives a JSON request, hands it to HandleJson and sends the reply back. HandleJson turns bad
 * JSON, empty results and exceptions into serialized error results, so each received request gets
 * an answer. The handle is destroyed and the worker removed from its Listener both when the
 * handshake fails and when the loop ends. Each loop pass runs inside its own request-id scope from
 * the reporting service.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Interop;
using System;
using System.Text;

namespace MeldaRix.Client.Windows.Ui.IPC
{
	/// <summary>
	/// Worker to handle each event connection
	/// </summary>
	internal class ClientWorker
	{
		private static readonly string LogTag = "[ClientWorker]";

		private Listener owner;
		private readonly ILogger logger;
		private readonly IReportingService reportingService;
		private readonly IContextMenuActionHandler contextMenuActionHandler;
		private readonly IConnectionService connectionService;
		/// <summary>
		/// Kept as a Lazy and handed on unevaluated to each JsonHandler; this class never reads its
		/// Value.
		/// </summary>
		private readonly Lazy<IAutoConflictResolutionService> autoConflictResolutionLazy;
		/// <summary>
		/// The native connection handle; it is also what the worker passes back to its owner when
		/// it removes itself.
		/// </summary>
		public readonly int ConnectionHandle;

		public ClientWorker(
			int connectionHandle,
			Listener owner,
			ILogger logger,
			IReportingService reportingService,
			IContextMenuActionHandler contextMenuActionHandler,
			IConnectionService connectionService,
			Lazy<IAutoConflictResolutionService> autoConflictResolutionLazy)
		{
			ConnectionHandle = connectionHandle;
			this.owner = owner;
			this.logger = logger;
			this.reportingService = reportingService;
			this.contextMenuActionHandler = contextMenuActionHandler;
			this.connectionService = connectionService;
			this.autoConflictResolutionLazy = autoConflictResolutionLazy;
		}

		/// <summary>
		/// Serves one pipe connection. It runs the handshake, then answers requests until a send or
		/// receive fails, and finally destroys the connection and removes itself from the owner, also
		/// when the handshake fails.
		/// </summary>
		public void ThreadMain()
		{
			bool login = false;
			// A failed handshake still needs the handle destroyed and the worker removed, or the
			// owner would keep a dead connection.
			if (!ValidateHandShake(ref login))
			{
				logger.Trace($"{LogTag} ValidateHandShake failed.");
				WindowsIpc.WinIpcDestroy(ConnectionHandle);
				owner.RemoveClientWorker(ConnectionHandle);
				return;
			}

			IntPtr namedPipe = WindowsIpc.WinIpcGetIdentityToken(ConnectionHandle);
			logger.Trace($"{LogTag} NamedPipe handle = {namedPipe}");
			for (; ; )
			{
				// The scope from PushRequestId is disposed at the end of each pass, also when
				// break leaves the using block.
				using (this.reportingService.PushRequestId("ContextMenu"))
				{
					string inputJson = string.Empty;
					SfResult result = WindowsIpc.WinIpcReceiveString(ConnectionHandle, out inputJson);
					if (!ValidateResult(result, $"{LogTag} WinIpcReceiveString Result:"))
					{
						break;
					}

					// Malformed or failing requests still produce an error reply, so the client
					// gets an answer for each request.
					string response = HandleJson(logger, inputJson, contextMenuActionHandler);

					/*
					 * NOTE: This is important!
					 * Since service end reads by 64k tho "\0" terminates the client read.
					 */
					byte[] buf = Encoding.UTF8.GetBytes(response + "\0");
					logger.Trace($"{LogTag} Sending {buf.Length} bytes");
					SfResult rc = WindowsIpc.WinIpcSend(ConnectionHandle, buf);
					if (!ValidateResult(rc, $"{LogTag} WinIpcSend Result:"))
					{
						break;
					}
				}
			}

			WindowsIpc.WinIpcDestroy(ConnectionHandle);
			owner.RemoveClientWorker(ConnectionHandle);
		}

		/// <summary>
		/// Two steps: send the NUL-terminated init string, then read one string back and accept it
		/// only if it matches one of two expected replies; the .LOGIN variant sets login to true. A
		/// send failure, a receive failure or any other reply returns false.
		/// </summary>
		private bool ValidateHandShake(ref bool login)
		{
			var initMsg = new UTF8Encoding().GetBytes("MELDARIX.COM\0");
			SfResult result = (SfResult)WindowsIpc.WinIpcSend(ConnectionHandle, initMsg);
			if (result != SfResult.SfSuccess)
			{
				logger.Error($"{LogTag} ValidateHandShake: Init packet send failed. " + result);
				return false;
			}

			string message = string.Empty;
			result = WindowsIpc.WinIpcReceiveString(ConnectionHandle, out message);
			if (result != SfResult.SfSuccess)
			{
				logger.Error($"{LogTag} ValidateHandShake: Init Receive packet failed. " + result);
				return false;
			}

			string tempResponse = "OBROTRO.COM";
			// Ordinal comparison needs every character and its case to match exactly, so a reply
			// of "obrotro.com" is rejected.
			if (string.Equals("OBROTRO.COM.LOGIN", message, StringComparison.Ordinal))
				login = true;
			// ReSharper disable once StringLiteralTypo
			else if (string.Equals(tempResponse, message, StringComparison.Ordinal))
				login = false;
			else
			{
				logger.Error($"{LogTag} ValidateHandShake: Receive packet failed.");
				// Logging both lengths shows differences that are hard to see in the text, such as
				// trailing whitespace.
				logger.Error($"{LogTag} ValidateHandShake: Expected string = {tempResponse}, length = {tempResponse.Length}");
				logger.Error($"{LogTag} ValidateHandShake: Actual string = {message}, length = {message.Length}");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns true only for SfSuccess. The two pipe-ended codes are an ordinary disconnect and
		/// are logged at trace level; any other code is logged as an error. Either failure ends the
		/// request loop.
		/// </summary>
		private bool ValidateResult(SfResult result, string loggerTag)
		{
			if (result != SfResult.SfSuccess)
			{
				if (result == SfResult.SfError_IpcEnded || result == SfResult.SFError_WindowsPipeEnded)
				{
					logger.Trace($"{loggerTag} Client connection disconnected");
				}
				else
				{
					logger.Error($"{LogTag} Connection failed with client. err = {result}");
				}
				return false;
			}

			return true;
		}

		/// <summary>
		/// Thin wrapper around JsonHandler mainly for testing purpose.
		/// </summary>
		internal string HandleJson(ILogger logger, string json, IContextMenuActionHandler contextMenuActionHandler)
		{
			// The outer catch turns any exception, from construction or from Run, into a
			// BadArgument reply; only a LitJson2.JsonException from the constructor is caught
			// earlier.
			try
			{
				JsonHandler jsonHandler = null;
				try
				{
					jsonHandler = new JsonHandler(json, logger, contextMenuActionHandler, this.connectionService, this.autoConflictResolutionLazy);
				}
				catch (LitJson2.JsonException jsonException)
				{
					// Invalid JSON leaves jsonHandler null, which falls through to the
					// InvalidProtocol reply below.
					logger.Error(jsonException, $"{LogTag} HandleJson: Invalid JSON.");
				}

				string resultString = string.Empty;
				if (jsonHandler != null)
				{
					resultString = jsonHandler.Run();
				}

				// A null or empty result from Run is also answered with InvalidProtocol, so the
				// client never receives only the terminator.
				if (string.IsNullOrEmpty(resultString))
				{
					resultString = JsonResponseSerializer.FromResult(SfResult.SfError_InvalidProtocol);
				}

				return resultString;
			}
			catch (Exception e)
			{
				logger.Error(e, e.Message);
				return JsonResponseSerializer.FromResult(SfResult.SfError_BadArgument);
			}
		}
	}
}
