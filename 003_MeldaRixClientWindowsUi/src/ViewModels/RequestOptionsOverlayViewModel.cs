/*
 * Hosts the request options editor in an overlay and reports how it was closed. Load lets the
 * share service override the given options for the folder and send type, and asks whether
 * expiration settings should be saved. It then hands the options to the inner
 * RequestOptionsViewModel. Save reads the editor's current options, stores them through the
 * service and raises CloseRequestRaised with them. Cancel raises the same event with null, which
 * the event arguments turn into OptionsUpdated false.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Services.Share;
using System;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class RequestOptionsOverlayViewModel : SFViewModelBase
    {
        private readonly IItemShareService itemShareService;
        private RequestOptionsViewModel requestOptionsViewModel;
        public RequestOptionsViewModel RequestOptionsViewModel
        {
            get => requestOptionsViewModel;
            private set
            {
                if (requestOptionsViewModel != value)
                {
                    requestOptionsViewModel = value;
                    OnPropertyChanged(nameof(RequestOptionsViewModel));
                }
            }
        }

        private RelayCommand saveCommand;
        public RelayCommand SaveCommand
        {
            get { return saveCommand; }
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

        public event EventHandler<RequestOptionsUpdateEventArgs> CloseRequestRaised;

        /// <summary>
        /// Stays true until the first Load replaces it; passed to SaveOptions to control whether
        /// expiration settings are stored.
        /// </summary>
        private bool saveExpirationOptions = true;

        public RequestOptionsOverlayViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, IItemShareService itemShareService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.itemShareService = itemShareService;
            RequestOptionsViewModel = new RequestOptionsViewModel(appService, messenger, dispatcherService, identityService, this.itemShareService);

            SaveCommand = new RelayCommand(HandleSaveCommand);
            CancelCommand = new RelayCommand(HandleCancelCommand);
        }

        /// <summary>
        /// Both service calls get null as the third argument. The inner editor is loaded last, with
        /// the same options object passed to the override call.
        /// </summary>
        public void Load(Folder parent, SendType sendType, ShareActionType shareActionType, ShareOptions userShareOptions)
        {
            itemShareService.OverrideShareOptionsIfNeeded(userShareOptions, parent, null, sendType, false);
            this.saveExpirationOptions = itemShareService.ShouldSaveExpirationOptions(parent, null, sendType);

            RequestOptionsViewModel.Load(shareActionType, userShareOptions);
        }

        private void HandleSaveCommand()
        {
            ShareOptions updateShareOptions = RequestOptionsViewModel.GetCurrentShareOptions();
            itemShareService.SaveOptions(updateShareOptions, saveExpirationOptions);
            Close(updateShareOptions);
        }

        private void HandleCancelCommand()
        {
            Close(null);
        }

        /// <summary>
        /// OptionsUpdated is derived only from whether options are non-null. If nothing has
        /// subscribed, closing has no effect.
        /// </summary>
        private void Close(ShareOptions updateShareOptions)
        {
            CloseRequestRaised?.Invoke(this, new RequestOptionsUpdateEventArgs { OptionsUpdated = updateShareOptions != null, UpdatedOptions = updateShareOptions });
        }
    }

    /// <summary>
    /// Carries the outcome of the overlay: a flag, plus the saved options when the flag is true.
    /// </summary>
    public class RequestOptionsUpdateEventArgs : EventArgs
    {
        public bool OptionsUpdated { get; set; }
        public ShareOptions UpdatedOptions { get; set; }
    }
}
