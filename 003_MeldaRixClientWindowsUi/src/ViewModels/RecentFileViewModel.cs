/*
 * Wraps one recent item and, on load, resolves its local mount-point path and collects the context
 * menu actions the user is permitted to run on it. LoadAsync sets Path first, because
 * GetSupportedActions looks the item up by that path. ActionCommand and
 * SelectFileInExplorerCommand also act on Path, so they depend on a completed load. Only items of
 * type File are loaded; any other item leaves IsLoaded false.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class RecentFileViewModel : DashboardItemViewModel
    {
        private readonly IContextMenuPermissionService permissionService;
        private readonly IPathResolver pathResolver;
        private readonly IContextMenuActionHandler contextMenuActionHandler;
        private readonly IInternalActionService internalActionService;
        private readonly IDashboardItemActionsProvider dashboardItemActionsProvider;
        private readonly ILogger logger;
        private readonly IProcessHelper processHelper;

        public RecentFileViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IPathResolver pathResolver,
            IContextMenuPermissionService permissionService,
            IContextMenuActionHandler contextMenuActionHandler,
            IInternalActionService internalActionService,
            IDashboardItemActionsProvider dashboardItemActionsProvider,
            ILogger logger,
            IIdentityService identityService,
            Item item,
            IProcessHelper processHelper)
            : base(appService, messenger, dispatcherService, pathResolver, logger, identityService)
        {
            this.permissionService = permissionService;
            this.pathResolver = pathResolver;
            this.contextMenuActionHandler = contextMenuActionHandler;
            this.internalActionService = internalActionService;
            this.dashboardItemActionsProvider = dashboardItemActionsProvider;
            this.processHelper = processHelper;
            Item = item;
            // Both commands are created eagerly here, so the lazy getter of
            // SelectFileInExplorerCommand returns this instance rather than building a new one.
            ActionCommand = new AsyncRelayCommand<string>(ExecuteActionCommand);
            selectFileInExplorerCommand = new RelayCommand(ExecuteSelectFileInExplorerCommand);
            this.logger = logger;
        }

        public AsyncRelayCommand<string> ActionCommand { get; }
        [AutoNotifier.AutoCommand]
        public RelayCommand SelectFileInExplorerCommand => selectFileInExplorerCommand ?? (selectFileInExplorerCommand = new RelayCommand(ExecuteSelectFileInExplorerCommand));

        public string Name => Item.Name;

        public long? Size => Item.FileSizeBytes;

        /// <summary>
        /// The guard makes repeated or overlapping calls do nothing once the item is loaded or
        /// while a load is running. IsBusy is set before the first await, so a second caller that
        /// arrives during the load also returns early.
        /// </summary>
        public async Task LoadAsync()
        {
            if (IsLoaded || IsBusy)
            {
                return;
            }

            IsBusy = true;
            // Non-file items skip loading entirely: IsBusy goes back to false and IsLoaded stays
            // unchanged.
            if (Item is File file)
            {
                try
                {
                    // Path must be assigned before GetSupportedActions runs, because that method
                    // resolves the local item from Path.
                    Path = await pathResolver.Resolve(file);
                    var actions = await GetSupportedActions();
                    // GetSupportedActions returns null when Path does not map to a local file. In
                    // that case no actions are added, but the item still counts as loaded.
                    if (!actions.IsNullOrEmpty())
                    {
                        Actions.AddRange(actions);
                    }

                    IsLoaded = true;
                }
                catch (Exception ex)
                {
                    // A failure in path resolution or action lookup is logged and leaves IsLoaded
                    // false, so a later LoadAsync call tries again.
                    logger.Error(ex, ex.Message);
                    IsLoaded = false;
                }
            }
            IsBusy = false;
        }

        /// <summary>
        /// Looks up the local file system file at Path. If none is found the result is null;
        /// otherwise the permission service's allowed actions are passed through the provider's
        /// recent-file filter.
        /// </summary>
        protected override async Task<IEnumerable<MenuItemActionViewModel>> GetSupportedActions()
        {
            var (isFile, fileSystemFile) = await internalActionService.TryGetItem<Models.App.FileSystemFile>(Path);
            if (!isFile)
            {
                return null;
            }

            var actions = await this.permissionService.GetAllowedActions(fileSystemFile);
            return dashboardItemActionsProvider.GetActionsForRecentFile(actions, this);
        }

        private async Task ExecuteActionCommand(string action)
        {
            // The action handler takes a list of paths, so this single item's path is wrapped in a
            // one-element list.
            await this.contextMenuActionHandler.ExecuteCommand(action, new List<Models.Types.MountPointPath> { Path });
        }

        private RelayCommand selectFileInExplorerCommand;

        private void ExecuteSelectFileInExplorerCommand()
        {
            // Errors from launching Explorer are logged and not rethrown, so the command never
            // throws to its caller.
            try
            {
                processHelper.SelectFileInExplorer(Path.ToString());
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Couldn't open location '{Path}' in explorer");
            }
        }
    }
}
