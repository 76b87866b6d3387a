using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Services.Share;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// ViewModel used exclusively for displaying the ShareOptionsOverlay in the File Browser Component.
    /// </summary>
    /// <remarks>
    /// Currently this ViewModel only supports updating passed in share options, and does not support updating underlying shared items
    /// </remarks>
    public class ShareOptionsOverlayViewModel : SFViewModelBase
    {
        private readonly IItemShareService itemShareService;

        private ShareOptionsViewModel shareOptionsViewModel;


        public ShareOptionsViewModel ShareOptionsViewModel
        {
            get => shareOptionsViewModel;
            private set
            {
                if (shareOptionsViewModel != value)
                {
                    shareOptionsViewModel = value;
                    OnPropertyChanged(nameof(ShareOptionsViewModel));
                }
            }
        }


        private RelayCommand saveCommand;

        /// <summary>
        ///   Command to save the share options.
        /// </summary>
        public RelayCommand SaveCommand
        {
            get => saveCommand;

            private set
            {
                if (saveCommand != value)
                {
                    saveCommand = value;
                    OnPropertyChanged(nameof(SaveCommand));
                }
            }
        }

        private RelayCommand cancelCommand;

        /// <summary>
        ///   Command to cancel the operation.
        /// </summary>
        public RelayCommand CancelCommand
        {
            get => cancelCommand;

            private set
            {
                if (cancelCommand != value)
                {
                    cancelCommand = value;
                    OnPropertyChanged(nameof(CancelCommand));
                }
            }
        }

        public event EventHandler<ShareOptionsUpdateEventArgs> CloseRequestRaised;

        private bool saveExpirationOptions = true;

        public ShareOptionsOverlayViewModel(IAppService appService, IMessenger messenger,
            IUIDispatcherService dispatcherService, IIdentityService identityService,
            IItemShareService itemShareService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.itemShareService = itemShareService;
            ShareOptionsViewModel = new ShareOptionsViewModel(appService, messenger, dispatcherService, identityService);

            SaveCommand = new RelayCommand(HandleSaveCommand);
            CancelCommand = new RelayCommand(HandleCancelCommand);
        }

        /// <summary>
        /// Loads the view model for use as an overlay
        /// </summary>
        /// <param name="parent">The parent folder items are being shared from.</param>
        /// <param name="itemsSharing">The list of currently selected items being shared.</param>
        /// <param name="sendType">The type of sharing.</param>
        /// <param name="shareActionType">The intended action of the shared items.</param>
        /// <param name="userShareOptions">User entered share options.</param>
        public void Load(Folder parent, IList<Item> itemsSharing, SendType sendType, ShareActionType shareActionType,
            ShareOptions userShareOptions)
        {
            // Must run before ShouldSaveExpirationOptions and ShareOptionsViewModel.Load, so both
            // see the overridden options.
            itemShareService.OverrideShareOptionsIfNeeded(userShareOptions, parent, itemsSharing, sendType);

            // Decided at load time and applied when saving. It stays true until Load is called.
            saveExpirationOptions = itemShareService.ShouldSaveExpirationOptions(parent, itemsSharing, sendType);
            ShareOptionsViewModel.Load(sendType, shareActionType, userShareOptions);
        }

        /// <summary>
        /// Command executed by users to save the modified share options.
        /// </summary>
        private void HandleSaveCommand()
        {
            // Reads the options from the editor and persists them before the overlay closes.
            var modifiedOptions = ShareOptionsViewModel.GetCurrentShareOptions();

            itemShareService.SaveOptions(modifiedOptions, saveExpirationOptions);

            Close(modifiedOptions);
        }

        private void HandleCancelCommand()
        {
            // A null value signals cancel. Close turns it into OptionsUpdated false.
            Close(null);
        }

        /// <summary>
        /// Listeners distinguish save from cancel through OptionsUpdated. UpdatedOptions is null
        /// when the overlay was cancelled.
        /// </summary>
        private void Close(ShareOptions updateShareOptions)
        {
            var optionsUpdated = updateShareOptions != null;
            CloseRequestRaised?.Invoke(this,
                new ShareOptionsUpdateEventArgs {OptionsUpdated = optionsUpdated, UpdatedOptions = updateShareOptions});
        }
    }
}
