/*
 * Builds a RecentFileViewModel for a given Item and hands each new instance the services this
 * factory received through its constructor. Every GetViewModel call creates a fresh view model,
 * while the services themselves are shared among all of them.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Helpers;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class RecentFileViewModelFactory : IRecentFileViewModelFactory
    {
        /// <summary>
        /// Held only to pass on to each created view model; the factory itself calls none of them.
        /// </summary>
        private readonly IAppService appService;
        private readonly IMessenger messenger;
        private readonly IUIDispatcherService dispatcherService;
        private readonly IPathResolver pathResolver;
        private readonly ILogger logger;
        private readonly IContextMenuPermissionService permissionService;
        private readonly IContextMenuActionHandler contextMenuActionHandler;
        private readonly IInternalActionService internalActionService;
        private readonly IProcessHelper processHelper;
        private readonly IDashboardItemActionsProvider dashboardItemActionsProvider;
        private readonly IIdentityService identityService;

        public RecentFileViewModelFactory(IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IContextMenuPermissionService permissionService,
            IContextMenuActionHandler contextMenuActionHandler,
            IInternalActionService internalActionService,
            IDashboardItemActionsProvider dashboardItemActionsProvider,
            IPathResolver pathResolver,
            ILogger logger,
            IProcessHelper processHelper,
            IIdentityService identityService)
        {
            this.appService = appService;
            this.messenger = messenger;
            this.dispatcherService = dispatcherService;
            this.pathResolver = pathResolver;
            this.permissionService = permissionService;
            this.internalActionService = internalActionService;
            this.contextMenuActionHandler = contextMenuActionHandler;
            this.dashboardItemActionsProvider = dashboardItemActionsProvider;
            this.logger = logger;
            this.processHelper = processHelper;
            this.identityService = identityService;
        }

        /// <summary>
        /// The item is not checked here; it goes straight to the new view model.
        /// </summary>
        public RecentFileViewModel GetViewModel(Item item)
        {
            // Arguments are positional and follow the view model constructor's order, which
            // differs from this constructor's: pathResolver comes before permissionService, and
            // item and processHelper come last, so any change must match that constructor.
            return new RecentFileViewModel(appService, messenger, dispatcherService, pathResolver, permissionService,
                contextMenuActionHandler, internalActionService, dashboardItemActionsProvider, logger, identityService, item, processHelper);
        }
    }
}
