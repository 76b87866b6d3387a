/*
 * Opens the conflict resolution window for an item whose remote action has an error. CanExecute
 * looks up that action by the item's local id and stores it in a field, and Execute passes the
 * stored action to the window manager. The lookup must therefore run before the window is shown.
 */
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.Services.Conflicts;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class ResolveErrorAction : ContextMenuActionBase
    {
        private readonly IConflictResolutionWindowManager conflictResolutionWindowManager;
        
        private readonly IConflictDetectionService conflictDetectionService;
        
        private readonly IFileSystemItem fileSystemItem;
        
        private readonly ILogger logger;
        
        /// <summary>
        /// Written as a side effect of CanExecute and read by Execute, which refreshes it on every
        /// run before use.
        /// </summary>
        private IRemoteAction erroredRemoteAction;
        
        private static readonly string LogTag = "[ResolveErrorAction]";
        
        public ResolveErrorAction(IFileSystemItem fileSystemItem, 
            IConflictResolutionWindowManager conflictResolutionWindowManager,
            IConflictDetectionService conflictDetectionService,
            IPermissionService permissionService, 
            IReportingService reportingService, ILogger logger) 
            : base(permissionService, reportingService)
        {
            this.fileSystemItem = fileSystemItem;
            this.conflictResolutionWindowManager = conflictResolutionWindowManager;
            this.conflictDetectionService = conflictDetectionService;
            
            this.logger = logger;
        }

        protected override Task<bool> CanExecute()
        {
            // When no conflicted action is found, Execute does nothing; the out value is still
            // written to the field.
            return Task.FromResult(conflictDetectionService.TryGetConflictedAction(fileSystemItem.LocalId, out erroredRemoteAction));
        }

        public override async Task Execute()
        {
            if (!await CanExecute())
            {
                return;
            }

            // Uses the action captured by the CanExecute call just above.
            conflictResolutionWindowManager.ShowResolutionWindow(erroredRemoteAction);
        }
    }
}
