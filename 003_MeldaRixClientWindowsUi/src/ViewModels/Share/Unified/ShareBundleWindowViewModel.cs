/*
 * Backs the bundle share window by wrapping one ShareBundleControlViewModel, which holds the file
 * list and the get-link and send-email commands. The caller's dialog delegates pass straight
 * through to that control. A one-shot forwarder raises this window's switch to the single-item
 * share window when the control asks for it. Load runs synchronously and only marks the window
 * busy and loaded around the control's load.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    public class ShareBundleWindowViewModel : ShareViewModelBase
    {
        private ShareBundleControlViewModel shareBundleControlViewModel;
        public ShareBundleControlViewModel ShareBundleControlViewModel
        {
            get { return this.shareBundleControlViewModel; }
            private set
            {
                if (this.shareBundleControlViewModel == value)
                {
                    return;
                }

                this.shareBundleControlViewModel = value;
                this.OnPropertyChanged(nameof(ShareBundleControlViewModel));
            }
        }

        public ShareBundleWindowViewModel(IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            ITransferQueue transferQueue,
            IInternalActionService internalActionService,
            ICapabilityService capabilityService,
            ILogger logger,
            ShowDialogDelegate showLinkDialog,
            ShowDialogDelegate showEmailDialog)
            : base(appService, messenger, dispatcherService, identityService)
        {
            // The shared services are read back from this instance's base-class properties after
            // the base constructor has stored them. The action service is the base class's own
            // rather than a constructor argument.
            this.ShareBundleControlViewModel = new ShareBundleControlViewModel(
                this.AppService,
                this.MessengerInstance,
                this.DispatcherService,
                this.IdentityService,
                transferQueue,
                internalActionService,
                capabilityService,
                this.ActionService,
                logger,
                showLinkDialog,
                showEmailDialog);

            this.ShareBundleControlViewModel.ChangeToSingleShareWindow += this.ShareBundleControlViewModel_ChangeToSingleShareWindow;

            this.IsLoaded = false;
        }

        /// <summary>
        /// Unsubscribes right after forwarding, so at most one switch request reaches this window's
        /// listeners.
        /// </summary>
        private void ShareBundleControlViewModel_ChangeToSingleShareWindow(object sender, ItemsShareChangedEventArgs e)
        {
            this.OnChangeToSingleShareWindow(e);
            this.ShareBundleControlViewModel.ChangeToSingleShareWindow -= this.ShareBundleControlViewModel_ChangeToSingleShareWindow;
        }

        /// <summary>
        /// The inner Load takes its arguments in a different order (items, folder, send type) and
        /// derives the parent folder from the items itself.
        /// </summary>
        public void Load(SendType sendType, Folder parentFolder, IList<Item> itemsToShare,
            IAddMoreItemsActions addMoreItemsActions)
        {
            this.IsBusy = true;

            // The inner Load is synchronous, so IsLoaded below is set only once the file list has
            // been filled and subscribed.
            this.ShareBundleControlViewModel.Load(itemsToShare, parentFolder, sendType, addMoreItemsActions);

            this.IsLoaded = true;
            this.IsBusy = false;
        }
    }
}
