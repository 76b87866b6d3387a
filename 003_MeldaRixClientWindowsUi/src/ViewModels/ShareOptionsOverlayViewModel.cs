/*
 * Hosts a ShareOptionsViewModel in an overlay with Save and Cancel commands, and reports the
 * outcome through CloseRequestRaised. Load applies overrides to the options it is given and
 * decides whether expiration options should be saved, then loads the inner view model. Save reads
 * the chosen options, saves them with that flag, and raises the event with OptionsUpdated true.
 * Cancel raises the event with null options, so OptionsUpdated is false. Load should run before
 * Save so that the flag matches the items being shared.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using MeldaRix.Client.ViewModels;
using MeldaRix.Api.Client.Models;
using System;
using System.Collections.Generic;
using MeldaRix.Client.Core.Services;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class ShareOptionsOverlayViewModel : SFViewModelBase
    {
        private readonly IItemShareService itemShareService;

        private ShareOptionsViewModel _shareOptionsViewModel;
        private RelayCommand _saveCommand;
        private RelayCommand _cancelCommand;

        /// <summary>
        /// Defaults to true until Load asks the share service for the value that fits the current
        /// parent, items and send type.
        /// </summary>
        private bool saveExpirationOptions = true;

        public ShareOptionsViewModel ShareOptionsViewModel
        {
            get => _shareOptionsViewModel;
            private set
            {
                if (_shareOptionsViewModel != value)
                {
                    _shareOptionsViewModel = value;
                    OnPropertyChanged(nameof(ShareOptionsViewModel));
                }
            }
        }

        public RelayCommand SaveCommand
        {
            get => _saveCommand;
            private set
            {
                if (_saveCommand != value)
                {
                    _saveCommand = value;
                    OnPropertyChanged(nameof(SaveCommand));
                }
            }
        }

        public RelayCommand CancelCommand
        {
            get => _cancelCommand;
            private set
            {
                if (_cancelCommand != value)
                {
                    _cancelCommand = value;
                    OnPropertyChanged(nameof(CancelCommand));
                }
            }
        }

        public event EventHandler<ShareOptionsUpdateEventArgs> CloseRequestRaised;

        public ShareOptionsOverlayViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, IItemShareService itemShareService) : base(appService, messenger, dispatcherService, identityService)
        {
            this.itemShareService = itemShareService;

            // One inner options view model is created here and reloaded by every Load call.
            ShareOptionsViewModel = new ShareOptionsViewModel(appService, messenger, dispatcherService, identityService, this.itemShareService);

            SaveCommand = new RelayCommand(HandleSaveCommand);
            CancelCommand = new RelayCommand(HandleCancelCommand);
        }

        public void Load(Folder parent, IList<Item> itemsSharing, SendType sendType, ShareActionType shareActionType, ShareOptions userShareOptions)
        {
            // Overrides are applied to the caller's options object before the inner view model is
            // loaded with that object.
            itemShareService.OverrideShareOptionsIfNeeded(userShareOptions, parent, itemsSharing, sendType, false);
            saveExpirationOptions = itemShareService.ShouldSaveExpirationOptions(parent, itemsSharing, sendType);

            ShareOptionsViewModel.Load(parent, itemsSharing, sendType, shareActionType, userShareOptions);
        }

        private void HandleSaveCommand()
        {
            var chosenShareOptions = ShareOptionsViewModel.GetCurrentShareOptions();

            // Options are saved before the close event is raised, so subscribers act on options
            // that are already saved.
            itemShareService.SaveOptions(chosenShareOptions, saveExpirationOptions);

            Close(chosenShareOptions);
        }

        private void HandleCancelCommand()
            => Close(null);

        /// <summary>
        /// OptionsUpdated is true exactly when options are passed. With no subscribers, nothing is
        /// raised.
        /// </summary>
        private void Close(ShareOptions updateShareOptions)
            => CloseRequestRaised?.Invoke(this, new ShareOptionsUpdateEventArgs { OptionsUpdated = updateShareOptions != null, UpdatedOptions = updateShareOptions });
    }
}
