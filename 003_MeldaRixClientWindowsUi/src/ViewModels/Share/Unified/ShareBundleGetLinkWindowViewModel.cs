/*
 * Backs the get-link window for several items by wrapping one ShareBundleLinkControlViewModel,
 * which does the list and link work. Load chooses the parent folder, awaits the inner control's
 * load and then marks the window loaded. A one-shot forwarder passes the inner control's request
 * to switch to the single-item share window on to this window's own listeners.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    public class ShareBundleGetLinkWindowViewModel : ShareViewModelBase
    {
        private ShareBundleLinkControlViewModel shareBundleLinkControlViewModel;
        public ShareBundleLinkControlViewModel ShareBundleLinkControlViewModel
        {
            get { return this.shareBundleLinkControlViewModel; }
            private set
            {
                if (this.shareBundleLinkControlViewModel == value)
                {
                    return;
                }

                this.shareBundleLinkControlViewModel = value;
                this.OnPropertyChanged(nameof(ShareBundleLinkControlViewModel));
            }
        }

        public ShareBundleGetLinkWindowViewModel(IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IItemShareService itemShareService,
            IClipboardService clipboardService,
            ILogger logger,
            ITransferQueue transferQueue,
            IInternalActionService internalActionService,
            ICapabilityService capabilityService,
            IVelvaNoRegistryWrapper registryHelper)
            : base(appService, messenger, dispatcherService, identityService)
        {
            // The action service comes from this window's base class rather than from a
            // constructor argument, so the inner control uses the same instance as the window.
            this.ShareBundleLinkControlViewModel = new ShareBundleLinkControlViewModel(
                appService,
                messenger,
                dispatcherService,
                identityService,
                itemShareService,
                clipboardService,
                logger,
                transferQueue,
                internalActionService,
                capabilityService,
                this.ActionService,
                registryHelper);

            // Subscribed in the constructor, so the forwarder is in place before any Load call can
            // trigger a switch.
            this.ShareBundleLinkControlViewModel.ChangeToSingleShareWindow += this.ShareBundleControlViewModel_ChangeToSingleShareWindow;

            this.IsLoaded = false;
        }

        /// <summary>
        /// Forwards the switch request and then unsubscribes, so any later request from the inner
        /// control is no longer passed on.
        /// </summary>
        private void ShareBundleControlViewModel_ChangeToSingleShareWindow(object sender, ItemsShareChangedEventArgs e)
        {
            this.OnChangeToSingleShareWindow(e);
            this.ShareBundleLinkControlViewModel.ChangeToSingleShareWindow -= this.ShareBundleControlViewModel_ChangeToSingleShareWindow;
        }

        /// <summary>
        /// With isDialog true the caller's parentFolder is kept; otherwise it is recomputed from
        /// the items. The negated flag becomes canModifyItemList, so the item list is modifiable
        /// only outside dialog mode.
        /// </summary>
        public async Task Load(SendType sendType, Folder parentFolder, IList<Item> itemsToShare, bool isDialog, IAddMoreItemsActions addMoreItemsActions = null)
        {
            this.IsBusy = true;

            parentFolder = isDialog ? parentFolder : this.GetParentFolderForItems(itemsToShare);

            await this.ShareBundleLinkControlViewModel.Load(itemsToShare, parentFolder, sendType, isDialog == false, addMoreItemsActions);

            // Set only after the inner load has completed, including the link panel's load.
            this.IsLoaded = true;
            this.IsBusy = false;
        }
    }
}
