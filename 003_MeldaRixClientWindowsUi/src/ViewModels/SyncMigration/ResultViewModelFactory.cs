using System;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration
{
    /// <summary>
    /// Builds result view models with the app services every view model takes.
    /// </summary>
    public class ResultViewModelFactory : IResultViewModelFactory
    {
        private readonly IAppService appService;
        private readonly IMessenger messenger;
        private readonly IUIDispatcherService dispatcherService;
        private readonly IIdentityService identityService;

        public ResultViewModelFactory(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService)
        {
            this.appService = appService;
            this.messenger = messenger;
            this.dispatcherService = dispatcherService;
            this.identityService = identityService;
        }

        /// <summary>
        /// The result itself is not kept: the icon and message the caller chose for it are what the
        /// screen shows.
        /// </summary>
        public ResultViewModel GetViewModel(MigrationResult migrationResult, string iconName, string message,
            string primaryButtonText, Action primaryAction,
            string secondaryButtonText = null, Action secondaryAction = null)
        {
            return new ResultViewModel(appService, messenger, dispatcherService, identityService, iconName, message,
                primaryButtonText, primaryAction, secondaryButtonText, secondaryAction);
        }
    }
}
