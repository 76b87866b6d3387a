/*
 * Opens the conflict resolution window for an item whose remote action failed. CanExecute looks up
 * that action by the item's local id and, as a side effect, stores it in erroredRemoteAction.
 * Execute relies on this: it runs CanExecute first and then passes the stored action to the window
 * manager.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.Conflicts;
using System;
using System.Threading.Tasks;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class ResolveErrorAction : ContextMenuActionBase
    {
        private readonly string LogTag = "[ResolveErrorAction]";
        private readonly IConflictResolutionWindowManager conflictResolutionWindowManager;
        private readonly IConflictDetectionService conflictDetectionService;
        private readonly IFileSystemItem fileSystemItem;
        private readonly ILogger logger;

        /// <summary>
        /// Written only by CanExecute through the out argument, so it holds whatever the last
        /// lookup found.
        /// </summary>
        private IRemoteAction erroredRemoteAction;

        public ResolveErrorAction(
            IFileSystemItem fileSystemItem,
            IConflictResolutionWindowManager conflictResolutionWindowManager,
            IConflictDetectionService conflictDetectionService,
            IPermissionService permissionService,
            IReportingService reportingService,
            ILogger logger) : base(permissionService, reportingService)
        {
            this.fileSystemItem = fileSystemItem;
            this.conflictResolutionWindowManager = conflictResolutionWindowManager;
            this.conflictDetectionService = conflictDetectionService;
            this.logger = logger;
        }

        protected override Task<bool> CanExecute()
        {
            return Task.FromResult(conflictDetectionService.TryGetConflictedAction(fileSystemItem.LocalId, out erroredRemoteAction));
        }

        public override async Task Execute()
        {
            // Running the check here also refreshes erroredRemoteAction, so the window gets the
            // action that is current at click time. When no action is found, nothing is shown.
            if(!await this.CanExecute())
            {
                return;
            }

            conflictResolutionWindowManager.ShowResolutionWindow(erroredRemoteAction);
        }
    }
}
