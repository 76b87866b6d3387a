using System;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration
{
    /// <summary>
    /// The screen that ends a migration: an icon, a message, a primary button and, when an action is
    /// given for it, a secondary button.
    /// </summary>
    public class ResultViewModel : SFViewModelBase
    {
        public ResultViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            string iconName,
            string message,
            string primaryButtonText,
            Action primaryAction,
            string secondaryButtonText,
            Action secondaryAction)
            : base(appService, messenger, dispatcherService, identityService)
        {
            // A pack URI string, which the view's image source takes as it is.
            Icon = ImageResources.UriPrefix + iconName;
            Message = message;
            PrimaryButtonText = primaryButtonText;
            PrimaryCommand = new RelayCommand(primaryAction);

            if (secondaryAction != null)
            {
                SecondaryButtonText = secondaryButtonText;
                SecondaryCommand = new RelayCommand(secondaryAction);
            }
        }

        public string Icon { get; }

        public string Message { get; }

        public string PrimaryButtonText { get; }

        public RelayCommand PrimaryCommand { get; }

        public string SecondaryButtonText { get; }

        /// <summary>
        /// Null when the screen has one button.
        /// </summary>
        public RelayCommand SecondaryCommand { get; }

        public bool HasSecondaryButton => SecondaryCommand != null;
    }
}
