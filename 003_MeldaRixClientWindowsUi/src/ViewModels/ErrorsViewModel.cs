using System;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Services.Conflicts;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// The dashboard's errors: the conflicted actions the user can resolve, then the actions the
    /// drive gave up on. The list is built again whenever either service reports a change.
    /// </summary>
    public class ErrorsViewModel : SFViewModelBase
    {
        private readonly IFailedActionService failedActionService;
        private readonly IConflictDetectionService conflictDetectionService;
        private readonly IConflictResolutionWindowManager conflictResolutionWindowManager;
        private readonly IDashboardItemActionsProvider dashboardItemActionsProvider;
        private readonly IPathResolver pathResolver;
        private readonly ILogger logger;

        public ErrorsViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IFailedActionService failedActionService,
            IConflictDetectionService conflictDetectionService,
            IConflictResolutionWindowManager conflictResolutionWindowManager,
            IDashboardItemActionsProvider dashboardItemActionsProvider,
            IPathResolver pathResolver,
            ILogger logger)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.failedActionService = failedActionService;
            this.conflictDetectionService = conflictDetectionService;
            this.conflictResolutionWindowManager = conflictResolutionWindowManager;
            this.dashboardItemActionsProvider = dashboardItemActionsProvider;
            this.pathResolver = pathResolver;
            this.logger = logger;

            // The first list is built at once so the count is right before any change arrives;
            // changes can come from any thread, and the bound list changes on the UI thread.
            LoadErrors();
            failedActionService.FailedActionsChanged += (sender, args) => DispatcherService.CheckBeginInvokeOnUI(LoadErrors);
            conflictDetectionService.ConflictedActionCollectionChanged += (sender, args) => DispatcherService.CheckBeginInvokeOnUI(LoadErrors);
        }

        /// <summary>
        /// Raised with the new count after each rebuild of the list.
        /// </summary>
        public event EventHandler<int> ErrorCountChanged;

        public ObservableCollection<ErrorViewModel> Errors { get; } = new ObservableCollection<ErrorViewModel>();

        public int Count => Errors.Count;

        private void LoadErrors()
        {
            Errors.Clear();
            foreach (var action in conflictDetectionService.ConflictedActions.ToList())
            {
                Errors.Add(new RecoverableErrorViewModel(AppService, MessengerInstance, DispatcherService, pathResolver, logger,
                    action, conflictResolutionWindowManager, dashboardItemActionsProvider, IdentityService));
            }

            foreach (var failedAction in failedActionService.GetFailedActions())
            {
                Errors.Add(new UnrecoverableErrorViewModel(AppService, MessengerInstance, DispatcherService, pathResolver, logger,
                    failedAction, IdentityService));
            }

            RaisePropertyChanged(nameof(Count));
            ErrorCountChanged?.Invoke(this, Count);
        }
    }
}
