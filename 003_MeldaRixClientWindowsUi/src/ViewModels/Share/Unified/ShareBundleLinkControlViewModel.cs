/*
 * Pairs a file list with a link panel for a bundle share. Both children receive this view model's
 * SetBusy, and the constructor subscribes to the list's ItemsToShareChanged event, which
 * OnUnloaded removes after resetting state. Load rejects RequestItems, fills the list and then
 * awaits the link panel's load for the same items. Each later list change either hands off to the
 * single-item share window or reloads the link panel with the new items.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    /// <summary>
    /// This control viewmodel allows users to share files with a bundle URL, which
    /// allows multiple files to be downloaded under a single link.
    /// </summary>
    public class ShareBundleLinkControlViewModel : ShareViewModelBase
    {
        private FileListViewModel fileListViewModel;
        public FileListViewModel FileListViewModel
        {
            get { return this.fileListViewModel; }
            protected set
            {
                if (this.fileListViewModel == value)
                {
                    return;
                }

                this.fileListViewModel = value;
                this.OnPropertyChanged(nameof(FileListViewModel));
            }
        }
        

        private BundleLinkControlViewModel bundleLinkControlViewModel;
        public BundleLinkControlViewModel BundleLinkControlViewModel
        {
            get { return this.bundleLinkControlViewModel; }
            private set
            {
                if (this.bundleLinkControlViewModel == value)
                {
                    return;
                }

                this.bundleLinkControlViewModel = value;
                this.OnPropertyChanged(nameof(BundleLinkControlViewModel));
            }
        }

        public ShareBundleLinkControlViewModel(IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IItemShareService itemShareService,
            IClipboardService clipboardService,
            ILogger logger,
            ITransferQueue transferQueue,
            IInternalActionService internalActionService,
            ICapabilityService capabilityService,
            IActionService actionService,
            IVelvaNoRegistryWrapper registryHelper)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.BundleLinkControlViewModel = new BundleLinkControlViewModel(
                appService,
                messenger,
                dispatcherService,
                identityService,
                itemShareService,
                clipboardService,
                registryHelper, logger, this.SetBusy);

            this.FileListViewModel = new FileListViewModel(
                appService,
                messenger,
                dispatcherService,
                identityService,
                transferQueue,
                internalActionService,
                capabilityService,
                actionService, logger, this.SetBusy);

            // Subscribed once here rather than in Load, so after OnUnloaded removes it, a later
            // Load no longer receives list changes.
            this.FileListViewModel.ItemsToShareChanged += this.FileListViewModel_ItemsToShareChanged;

            this.IsLoaded = false;
        }

        /// <summary>
        /// canModifyItemList passes unchanged to the file list. The link panel loads only after the
        /// list has been filled, and callers can await it through the returned task.
        /// </summary>
        public async Task Load(IList<Item> itemsToShare, Folder parentFolder, SendType sendType, 
            bool canModifyItemList, IAddMoreItemsActions addMoreItemsActions = null)
        {
            this.IsBusy = true;

            if (sendType == SendType.RequestItems)
            {
                throw new System.ArgumentException($"{nameof(SendType.RequestItems)} is not a supported {nameof(SendType)}", nameof(sendType));
            }

            this.ItemsToShare = itemsToShare;

            this.FileListViewModel.LoadFileList(itemsToShare, canModifyItemList, addMoreItemsActions);

            await this.BundleLinkControlViewModel.Load(itemsToShare, parentFolder, sendType);

            this.IsLoaded = true;
            this.IsBusy = false;
        }

        public void OnUnloaded()
        {
            this.Reset();
            this.FileListViewModel.ItemsToShareChanged -= this.FileListViewModel_ItemsToShareChanged;
        }

        /// <summary>
        /// Count is checked before indexing, so an empty list never reaches ItemsToShare[0] and
        /// falls through to the reload branch. A switch needs exactly one remaining item that is a
        /// File and not a connector item, with AddMoreItemsVisibility true: removing two of three
        /// files switches, while a single non-file item reloads the link panel instead. Unlike
        /// ShareBundleControlViewModel, the send type is not checked here. Being async void, the
        /// reload is not awaited by whoever raises the event.
        /// </summary>
        private async void FileListViewModel_ItemsToShareChanged(object sender, ItemsShareChangedEventArgs e)
        {
            this.ItemsToShare = e.NewItems;

            if (this.ItemsToShare.Count == 1 && this.FileListViewModel.AddMoreItemsVisibility && this.ItemsToShare[0] is File &&
                this.ItemsToShare[0].IsConnectorItem() == false)
            {
                this.OnChangeToSingleShareWindow(e);
            }
            else
            {
                await this.BundleLinkControlViewModel.Load(this.ItemsToShare, e.ParentFolder, e.SendType);
            }
        }
    }
}
