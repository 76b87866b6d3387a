/*
 * Shows a failed remote action that can still be recovered as an error entry, copying its item
 * type, name, error message and description from the action when constructed. The resolve command
 * opens the conflict-resolution window for that action. The dashboard provider supplies the menu
 * actions both at construction and whenever GetSupportedActions is called.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AutoNotifier;
using GalaSoft.MvvmLight.Command;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Services.Conflicts;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class RecoverableErrorViewModel : ErrorViewModel
    {
        private readonly IConflictResolutionWindowManager conflictResolutionWindowManager;
        private readonly IDashboardItemActionsProvider dashboardItemActionsProvider;
        private RelayCommand _resolveErrorCommand;

        public RecoverableErrorViewModel(IAppService appService, IMessenger messenger,
            IUIDispatcherService dispatcherService, IPathResolver pathResolver, ILogger logger,
            IRemoteAction action,
            IConflictResolutionWindowManager conflictResolutionWindowManager,
            IDashboardItemActionsProvider dashboardItemActionsProvider, IIdentityService identityService) : base(appService, messenger,
            dispatcherService, pathResolver, logger, identityService)
        {
            // Must be assigned before the GetItemType and GetItemName calls below, which read it.
            RecoverableAction = action;
            this.conflictResolutionWindowManager = conflictResolutionWindowManager;
            this.dashboardItemActionsProvider = dashboardItemActionsProvider;
            ItemType = RecoverableAction.GetItemType();
            ItemName = RecoverableAction.GetItemName();
            ErrorMessage = action.Status.ErrorMessage;
            ActionDescription = action.ToString();
            
            // Runs last, so the provider receives this instance with its properties already
            // filled.
            Actions.AddRange(dashboardItemActionsProvider.GetActionsForRecoverableError(this));

        }

        public IRemoteAction RecoverableAction { get; }

        [AutoCommand()]
        public RelayCommand ResolveErrorCommand => _resolveErrorCommand ?? (_resolveErrorCommand = new RelayCommand(
            ExecuteResolveErrorCommand));

        private void ExecuteResolveErrorCommand()
        {
            conflictResolutionWindowManager.ShowResolutionWindow(RecoverableAction);
        }

        protected override Task<IEnumerable<MenuItemActionViewModel>> GetSupportedActions()
        {
            // Asks the provider again rather than returning the Actions collection, and wraps the
            // result in a completed task.
            return Task.FromResult(dashboardItemActionsProvider.GetActionsForRecoverableError(this));
        }
        
    }
}
