/*
 * Builds the context-menu entries shown for dashboard items: one Resolve entry for a recoverable
 * error, or, for a recent file, a list driven by a ContextMenuAction flag set.
 * GetActionsForRecentFile tests groups of flags and passes each entry to AddIf with that test, in
 * a fixed order: a Share submenu, sync entries, check-out entries, view details, a More options
 * submenu, then Open file location. Every entry comes from one of two CreateActionViewModel
 * overloads. A leaf entry has a command and parameter, and a submenu entry has only child entries.
 */
namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Windows.Input;
    using GalaSoft.MvvmLight.Messaging;
    using MeldaRix.Client.Core.Services;
    using MeldaRix.Client.Services;
    using MeldaRix.Client.Windows.Ui.Enums;
    using MeldaRix.Client.Windows.Ui.Resources;
    using MeldaRix.Client.Windows.Ui.ViewModels;
    using MeldaRix.Client.Windows.Util.Extensions;

    public class DashboardItemActionsProvider : IDashboardItemActionsProvider
    {
        private readonly IAppService appService;
        private readonly IIdentityService identityService;
        private readonly IMessenger messenger;
        private readonly IUIDispatcherService uiDispatcherService;

        /// <summary>
        /// The four services are stored only so they can be handed to the constructor of every
        /// MenuItemActionViewModel this class creates.
        /// </summary>
        public DashboardItemActionsProvider(IAppService appService, IMessenger messenger, IUIDispatcherService uiDispatcherService, IIdentityService identityService)
        {
            this.appService = appService;
            this.messenger = messenger;
            this.uiDispatcherService = uiDispatcherService;
            this.identityService = identityService;
        }

        /// <summary>
        /// Returns a one-item list whose Resolve entry runs the error view model's own
        /// ResolveErrorCommand with no command parameter.
        /// </summary>
        public IEnumerable<MenuItemActionViewModel> GetActionsForRecoverableError(RecoverableErrorViewModel recoverableErrorViewModel)
        {
            var actionViewModels = new List<MenuItemActionViewModel>
            {
                new MenuItemActionViewModel(appService, messenger, uiDispatcherService, identityService)
                {
                    Label = AppResources.Action_Resolve, Command = recoverableErrorViewModel.ResolveErrorCommand,
                },
            };

            return actionViewModels;
        }

        /// <summary>
        /// Apart from Open file location, every entry runs viewModel.ActionCommand, and its command
        /// parameter tells that command which action to perform. The Share and More options
        /// submenus are built before AddIf is called, whatever the flags, because C# evaluates the
        /// arguments first.
        /// </summary>
        public IEnumerable<MenuItemActionViewModel> GetActionsForRecentFile(ContextMenuAction supportedActions, RecentFileViewModel viewModel)
        {
            var actionViewModels = new List<MenuItemActionViewModel>();

            // An empty flag set returns an empty list, so in this case alone Open file location is
            // left out. With supportedActions = Sync the result is instead [Make available
            // offline, Open file location].
            if (supportedActions == ContextMenuAction.Unspecified)
            {
                return actionViewModels;
            }

            // Each mask gathers the flags of one submenu, so the submenu is offered when at least
            // one of its flags is set.
            const ContextMenuAction shareActions = ContextMenuAction.ShareEmail |
                                                   ContextMenuAction.ShareGetLink |
                                                   ContextMenuAction.InitiateWorkflow |
                                                   ContextMenuAction.ShareEmailApp;

            const ContextMenuAction moreActions = ContextMenuAction.OpenInWebsite |
                                                  ContextMenuAction.Favorite |
                                                  ContextMenuAction.RemoveFavorite |
                                                  ContextMenuAction.Download;

            // Share
            actionViewModels.AddIf((supportedActions & shareActions) != ContextMenuAction.Unspecified, GetShareActions(supportedActions, viewModel));

            // On-Demand
            actionViewModels.AddIf((supportedActions & ContextMenuAction.Sync) != ContextMenuAction.Unspecified, GetSyncAction(viewModel));
            // The two checks are separate, so a flag set holding both Sync and Unsync gives both
            // entries. SyncActions returns that combination for a partially synced state.
            actionViewModels.AddIf((supportedActions & ContextMenuAction.Unsync) != ContextMenuAction.Unspecified, GetUnSyncAction(viewModel));

            // Offline edit
            actionViewModels.AddIf((supportedActions & ContextMenuAction.CheckOut) != ContextMenuAction.Unspecified, GetCheckoutAction(viewModel));
            actionViewModels.AddIf((supportedActions & ContextMenuAction.CheckIn) != ContextMenuAction.Unspecified, GetCheckInAction(viewModel));
            // Check-in and discard are tested on their own flags and do not depend on CheckOut
            // being set.
            actionViewModels.AddIf((supportedActions & ContextMenuAction.DiscardCheckOut) != ContextMenuAction.Unspecified, GetDiscardCheckoutAction(viewModel));

            // View
            actionViewModels.AddIf((supportedActions & ContextMenuAction.ViewDetails) != ContextMenuAction.Unspecified, GetViewDetailsAction(viewModel));

            // More options
            actionViewModels.AddIf((supportedActions & moreActions) != ContextMenuAction.Unspecified, GetMoreOptions(supportedActions, viewModel));

            // Added with no flag test, so every non-empty flag set ends with this entry, even when
            // no other flag produced an entry.
            actionViewModels.Add(GetOpenFileLocationAction(viewModel));

            return actionViewModels;
        }

        private MenuItemActionViewModel GetViewDetailsAction(RecentFileViewModel viewModel)
        {
            // The command parameter is the enum member's name, so renaming a ContextMenuAction
            // member changes the string that ActionCommand receives.
            return CreateActionViewModel(AppResources.Action_ViewDetails, viewModel.ActionCommand, ContextMenuAction.ViewDetails.ToString());
        }

        private MenuItemActionViewModel GetCheckoutAction(RecentFileViewModel viewModel)
        {
            return CreateActionViewModel(AppResources.Action_CheckOut, viewModel.ActionCommand, ContextMenuAction.CheckOut.ToString());
        }

        private MenuItemActionViewModel GetOpenFileLocationAction(RecentFileViewModel viewModel)
        {
            // Uses the file's SelectFileInExplorerCommand rather than ActionCommand, so it needs
            // no action-name parameter.
            return CreateActionViewModel(AppResources.Action_OpenFileLocation, viewModel.SelectFileInExplorerCommand, null);
        }

        private MenuItemActionViewModel GetSyncAction(RecentFileViewModel viewModel)
        {
            return CreateActionViewModel(AppResources.Action_MakeAvailableOffline, viewModel.ActionCommand, ContextMenuAction.Sync.ToString());
        }

        private MenuItemActionViewModel GetUnSyncAction(RecentFileViewModel viewModel)
        {
            return CreateActionViewModel(AppResources.Action_MakeOnlineOnly, viewModel.ActionCommand, ContextMenuAction.Unsync.ToString());
        }

        private MenuItemActionViewModel GetCheckInAction(RecentFileViewModel viewModel)
        {
            return CreateActionViewModel(AppResources.Action_CheckIn, viewModel.ActionCommand, ContextMenuAction.CheckIn.ToString());
        }

        private MenuItemActionViewModel GetDiscardCheckoutAction(RecentFileViewModel viewModel)
        {
            return CreateActionViewModel(AppResources.Action_DiscardCheckout, viewModel.ActionCommand, ContextMenuAction.DiscardCheckOut.ToString());
        }

        /// <summary>
        /// The children are added in the order add favorite, download, remove favorite, open in
        /// website. That order differs from the moreActions mask and sets the menu order.
        /// </summary>
        private MenuItemActionViewModel GetMoreOptions(ContextMenuAction supportedActions, RecentFileViewModel viewModel)
        {
            var moreOptions = new ObservableCollection<MenuItemActionViewModel>();
            // These parameters are fixed strings, "AddFavorite" here and "OpenInMeldaRix" below,
            // rather than the enum names Favorite and OpenInWebsite, so they do not follow enum
            // renames.
            moreOptions.AddIf((supportedActions & ContextMenuAction.Favorite) != ContextMenuAction.Unspecified,
                CreateActionViewModel(AppResources.Action_AddToFavorites, viewModel.ActionCommand, "AddFavorite"));
            moreOptions.AddIf((supportedActions & ContextMenuAction.Download) != ContextMenuAction.Unspecified,
                CreateActionViewModel(AppResources.Action_Download, viewModel.ActionCommand, ContextMenuAction.Download.ToString()));
            moreOptions.AddIf((supportedActions & ContextMenuAction.RemoveFavorite) != ContextMenuAction.Unspecified,
                CreateActionViewModel(AppResources.Action_RemoveFromFavorites, viewModel.ActionCommand, ContextMenuAction.RemoveFavorite.ToString()));
            moreOptions.AddIf((supportedActions & ContextMenuAction.OpenInWebsite) != ContextMenuAction.Unspecified,
                CreateActionViewModel(AppResources.Action_OpenInWebsite, viewModel.ActionCommand, "OpenInMeldaRix"));
            return CreateActionViewModel(AppResources.Action_MoreOptions, moreOptions);
        }

        /// <summary>
        /// Order of children: get link, email, mail app, initiate approval. ShareGetLink sends the
        /// fixed string "ShareLink" rather than its enum name.
        /// </summary>
        private MenuItemActionViewModel GetShareActions(ContextMenuAction supportedActions, RecentFileViewModel viewModel)
        {
            var shareActions = new ObservableCollection<MenuItemActionViewModel>();
            shareActions.AddIf((supportedActions & ContextMenuAction.ShareGetLink) != ContextMenuAction.Unspecified,
                CreateActionViewModel(AppResources.Action_GetShareLink, viewModel.ActionCommand, "ShareLink"));
            shareActions.AddIf((supportedActions & ContextMenuAction.ShareEmail) != ContextMenuAction.Unspecified,
                CreateActionViewModel(string.Format(AppResources.Action_ShareEmail, Globals.AppTitle), viewModel.ActionCommand, ContextMenuAction.ShareEmail.ToString()));
            shareActions.AddIf((supportedActions & ContextMenuAction.ShareEmailApp) != ContextMenuAction.Unspecified,
                CreateActionViewModel(AppResources.Action_EmailWithMailApp, viewModel.ActionCommand, ContextMenuAction.ShareEmailApp.ToString()));
            shareActions.AddIf((supportedActions & ContextMenuAction.InitiateWorkflow) != ContextMenuAction.Unspecified,
                CreateActionViewModel(AppResources.Action_InitiateApproval, viewModel.ActionCommand, ContextMenuAction.InitiateWorkflow.ToString()));
            return CreateActionViewModel(AppResources.Action_Share, shareActions);
        }

        /// <summary>
        /// Leaf entry: SubActions is set to null so the item acts as a plain command. Callers that
        /// want no parameter, like Open file location, pass null.
        /// </summary>
        private MenuItemActionViewModel CreateActionViewModel(string label, ICommand command, object commandParameter = null)
        {
            return new MenuItemActionViewModel(appService, messenger, uiDispatcherService, identityService)
            {
                Label = label,
                Command = command,
                CommandParameter = commandParameter,
                SubActions = null,
            };
        }

        /// <summary>
        /// Submenu entry: Command and CommandParameter are null, and the given children become
        /// SubActions.
        /// </summary>
        private MenuItemActionViewModel CreateActionViewModel(string label, ObservableCollection<MenuItemActionViewModel> childActions)
        {
            return new MenuItemActionViewModel(appService, messenger, uiDispatcherService, identityService)
            {
                Label = label,
                Command = null,
                CommandParameter = null,
                SubActions = childActions,
            };
        }
    }
}
