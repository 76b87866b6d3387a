/*
 * Turns a named context-menu command and the paths it applies to into a JSON result string.
 * ExecuteCommand matches the command and calls one private Get method, which forwards the paths to
 * the action service, or to the badge service for badges. Most Get methods await the service call
 * and then return a success JSON built once per instance. Only GetBadge puts data from a service
 * into its reply. Neither service is created until a command first needs it.
 */
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.IPC;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ContextMenu {
	using System;
	using Cbfs.Badge;

	/// <summary>
	/// The handler keeps no state between commands apart from the two lazy services and the cached
	/// success JSON. Calls for different commands therefore share nothing but those services.
	/// </summary>
	public class ContextMenuActionHandler : IContextMenuActionHandler {
		private readonly MeldaRix.Api.Client.Logging.ILogger logger;
		/// <summary>
		/// Both services are wrapped in Lazy, so each is built on first access rather than in the
		/// constructor. A command that uses only one service never creates the other.
		/// </summary>
		private readonly Lazy<IContextMenuActionService> actionService;
		private readonly Lazy<IBadgeService> badgeService;
		/// <summary>
		/// These properties read the same Lazy values that GetRefreshContent reads directly through
		/// actionService.Value, so either route gets the same instance.
		/// </summary>
		private IContextMenuActionService ActionService => this.actionService.Value;
		private IBadgeService BadgeService => this.badgeService.Value;

		private readonly string LogTag = "[ContextMenuActionHandler]";

		/// <summary>
		/// This field initializer runs once when the handler is constructed, and every plain
		/// success path returns this same string.
		/// </summary>
		private readonly string SuccessJson = JsonResponseSerializer.FromResult(SfResult.SfSuccess);

		public ContextMenuActionHandler(MeldaRix.Api.Client.Logging.ILogger logger, Lazy<IContextMenuActionService> actionService, Lazy<IBadgeService> badgeService) {
			this.logger = logger;
			this.actionService = actionService;
			this.badgeService = badgeService;
		}

		/// <summary>
		/// Returns the JSON reply for one command. Exceptions thrown by a service call are not
		/// caught here, so they surface as a faulted task instead of an error JSON.
		/// </summary>
		public async Task<string> ExecuteCommand(string command, List<MountPointPath> localPaths) {
			this.logger.Trace(this.LogTag + " Starting IpcCommand: " + command);
			string returnedCommand;
			// The match is an exact, case-sensitive string comparison. For example,
			// "refreshcontent" does not match "RefreshContent" and falls through to the
			// unknown-command reply.
			switch (command) {
				case "RefreshContent":
					returnedCommand = await this.GetRefreshContent(localPaths);
					break;
				case "OpenInMeldaRix":
					// This is the only single-path command that takes the last selected path; all
					// the others take the first. With an empty list, FirstOrDefault and
					// LastOrDefault pass the type's default value on. If localPaths itself is
					// null, those calls throw.
					returnedCommand = await this.GetOpenInMeldaRix(localPaths.LastOrDefault());
					break;
				case "ShareEmail":
					returnedCommand = await this.GetShareEmail(localPaths);
					break;
				case "ShareLink":
					returnedCommand = await this.GetShareLink(localPaths);
					break;
				case "ShareEmailApp":
					returnedCommand = await this.GetShareWithEmailApp(localPaths);
					break;
				case "InitiateWorkflow":
					returnedCommand = await this.GetInitiateWorkflow(localPaths.FirstOrDefault());
					break;
				case "RequestEmail":
					returnedCommand = await this.GetRequestEmail(localPaths.FirstOrDefault());
					break;
				case "RequestLink":
					returnedCommand = await this.GetRequestLink(localPaths.FirstOrDefault());
					break;
				case "RequestEmailApp":
					returnedCommand = await this.GetRequestWithEmailApp(localPaths.FirstOrDefault());
					break;
				case "AddPeopleToFolder":
					returnedCommand = await this.GetAddPeopleToFolder(localPaths.FirstOrDefault());
					break;
				case "ManageFolderPermissions":
					returnedCommand = await this.GetManageFolderPermissions(localPaths.FirstOrDefault());
					break;
				case "ViewDetails":
					returnedCommand = await this.GetViewDetails(localPaths.FirstOrDefault());
					break;
				case "AddFavorite":
					returnedCommand = await this.GetAddFavorite(localPaths.FirstOrDefault());
					break;
				case "RemoveFavorite":
					returnedCommand = await this.GetRemoveFavorite(localPaths.FirstOrDefault());
					break;
				case "CheckOut":
					returnedCommand = await this.GetCheckOut(localPaths.FirstOrDefault());
					break;
				case "CheckIn":
					returnedCommand = await this.GetCheckIn(localPaths.FirstOrDefault());
					break;
				case "GetBadge":
					// GetBadge and GetConnectorSignIn are synchronous, so no await is needed here.
					returnedCommand = this.GetBadge(localPaths.FirstOrDefault());
					break;
				case "ConnectorSignIn":
					returnedCommand = this.GetConnectorSignIn(localPaths.FirstOrDefault());
					break;
				case "Download":
					returnedCommand = await this.GetDownload(localPaths);
					break;
				case "Upload":
					returnedCommand = await this.GetUpload(localPaths.FirstOrDefault());
					break;
				case "DiscardCheckOut":
					returnedCommand = await this.GetDiscardCheckOut(localPaths.FirstOrDefault());
					break;
				case "Sync":
					returnedCommand = await this.GetSync(localPaths);
					break;
				case "Unsync":
					returnedCommand = await this.GetUnsync(localPaths);
					break;
				case "OpenOriginalLocation":
					returnedCommand = await this.GetOpenOriginalLocation(localPaths.FirstOrDefault());
					break;
				case "Resolve":
					returnedCommand = await this.GetResolve(localPaths);
					break;
				// An unrecognised command does not throw. It produces an error JSON carrying the
				// unknown-command result, so the caller always gets a string back.
				default:
					returnedCommand = JsonResponseSerializer.FromResult(SfResult.SfError_UnknownCommand);
					break;
			}
			return returnedCommand;
		}

		private Task<string> GetRefreshContent(List<MountPointPath> localPaths) {
			// The refresh task is not awaited, so success is reported before the refresh has
			// finished. Nothing that happens to that task later can change the reply.
			this.actionService.Value.RefreshContent(localPaths).Forget(null);
			return Task.FromResult(this.SuccessJson);
		}

		/// <summary>
		/// Receives only the last path chosen by ExecuteCommand, so with several items selected the
		/// earlier ones are ignored.
		/// </summary>
		private async Task<string> GetOpenInMeldaRix(MountPointPath localPath) {
			await this.ActionService.OpenInMeldaRix(localPath);
			return this.SuccessJson;
		}

		/// <summary>
		/// Commands that handle multiple items pass the whole list on unchanged; any filtering or
		/// splitting of paths is left to the action service.
		/// </summary>
		private async Task<string> GetShareEmail(List<MountPointPath> localPaths) {
			await this.ActionService.ShareEmail(localPaths);
			return this.SuccessJson;
		}

		private async Task<string> GetShareLink(List<MountPointPath> localPaths) {
			await this.ActionService.ShareLink(localPaths);
			return this.SuccessJson;
		}

		private async Task<string> GetShareWithEmailApp(List<MountPointPath> localPaths) {
			await this.ActionService.ShareWithEmailApp(localPaths);
			return this.SuccessJson;
		}

		private async Task<string> GetInitiateWorkflow(MountPointPath localPath) {
			await this.ActionService.InitiateWorkflow(localPath);
			return this.SuccessJson;
		}

		private async Task<string> GetRequestEmail(MountPointPath localPath) {
			await this.ActionService.RequestEmail(localPath);
			return this.SuccessJson;
		}

		private async Task<string> GetRequestLink(MountPointPath localPath) {
			await this.ActionService.RequestLink(localPath);
			return this.SuccessJson;
		}

		private async Task<string> GetRequestWithEmailApp(MountPointPath localPath) {
			await this.ActionService.RequestWithEmailApp(localPath);
			return this.SuccessJson;
		}

		private async Task<string> GetAddPeopleToFolder(MountPointPath localPath) {
			await this.ActionService.AddPeopleToFolder(localPath);
			return this.SuccessJson;
		}

		private async Task<string> GetManageFolderPermissions(MountPointPath localPath) {
			await this.ActionService.ManageFolderPermissions(localPath);
			return this.SuccessJson;
		}

		private async Task<string> GetViewDetails(MountPointPath localPath) {
			await this.ActionService.ViewDetails(localPath);
			return this.SuccessJson;
		}

		private async Task<string> GetAddFavorite(MountPointPath localPath) {
			await this.ActionService.AddFavorite(localPath);
			return this.SuccessJson;
		}

		private async Task<string> GetRemoveFavorite(MountPointPath localPath) {
			await this.ActionService.RemoveFavorite(localPath);
			return this.SuccessJson;
		}

		private async Task<string> GetCheckOut(MountPointPath localPath) {
			await this.ActionService.CheckOut(localPath);
			return this.SuccessJson;
		}

		private async Task<string> GetCheckIn(MountPointPath localPath) {
			await this.ActionService.CheckIn(localPath);
			return this.SuccessJson;
		}

		/// <summary>
		/// The only reply that carries data: the badge name from the badge service is serialized
		/// together with the success result. This is also the only path that creates the badge
		/// service.
		/// </summary>
		private string GetBadge(MountPointPath localPath) {
			var badgeName = this.BadgeService.GetBadge(localPath);
			var returnedCommand = JsonResponseSerializer.FromBadge(SfResult.SfSuccess, badgeName);
			return returnedCommand;
		}

		/// <summary>
		/// The action service call is made without await, so the success JSON is returned as soon
		/// as that call returns, whether or not the sign-in is complete.
		/// </summary>
		private string GetConnectorSignIn(MountPointPath localPath) {
			this.ActionService.ConnectorSignIn(localPath);
			return this.SuccessJson;
		}

		private async Task<string> GetDownload(List<MountPointPath> localPaths) {
			await this.ActionService.Download(localPaths);
			return this.SuccessJson;
		}

		private async Task<string> GetUpload(MountPointPath localPath) {
			await this.ActionService.Upload(localPath);
			return this.SuccessJson;
		}

		private async Task<string> GetDiscardCheckOut(MountPointPath localPath) {
			await this.ActionService.DiscardCheckOut(localPath);
			return this.SuccessJson;
		}

		private async Task<string> GetSync(List<MountPointPath> localPaths) {
			await this.ActionService.Sync(localPaths);
			return this.SuccessJson;
		}

		private async Task<string> GetUnsync(List<MountPointPath> localPaths) {
			await this.ActionService.Unsync(localPaths);
			return this.SuccessJson;
		}

		private async Task<string> GetOpenOriginalLocation(MountPointPath localPath) {
			await this.ActionService.OpenOriginalLocation(localPath);
			return this.SuccessJson;
		}

		/// <summary>
		/// Like the other awaited wrappers, success is reported only after the service call
		/// finishes without throwing.
		/// </summary>
		private async Task<string> GetResolve(List<MountPointPath> localPaths) {
			await this.ActionService.Resolve(localPaths);
			return this.SuccessJson;
		}
	}
}
