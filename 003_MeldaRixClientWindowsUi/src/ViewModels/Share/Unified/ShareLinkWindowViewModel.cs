/*
 * LoadAsync stores the send type, folder and items, then loads the inner ShareLinkViewModel. The
 * handler on its selected items is attached only after that load. From then on, each change to
 * those selected items replaces the stored list with a copy and raises ItemsToShareChanged,
 * carrying the folder and the send type given to LoadAsync. The email command passes the same
 * stored values to the dialog delegate supplied by the window. Reset detaches the handler before
 * it resets the inner view model and the base.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.Util.Clock;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    /// <summary>
    /// View model of the share link window: the link of the items to share, and the way to send
    /// them by email instead. When the list of items changes after loading, ItemsToShareChanged
    /// asks the window to hand over to a bundle window.
    /// </summary>
    public class ShareLinkWindowViewModel : ShareViewModelBase
    {
        /// <summary>
        /// Supplied by the window; called with the stored send type, folder and items.
        /// </summary>
        private readonly ShowDialogDelegate showEmailDialog;

        private SendType sendType;
        private Folder parentFolder;
        /// <summary>
        /// Starts as the list given to LoadAsync; after that, each change to the selection replaces
        /// it with a snapshot of the selected items.
        /// </summary>
        private IList<Item> itemsToShare;
        private bool showSendEmailOption;

        public ShareLinkWindowViewModel(IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IItemShareService itemShareService,
            IClipboardService clipboardService,
            IClock clock,
            IVelvaNoRegistryWrapper registryHelper,
            ILogger logger,
            ITransferQueue transferQueue,
            IInternalActionService internalActionService,
            ICapabilityService capabilityService,
            ShowDialogDelegate showEmailDialog)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.showEmailDialog = showEmailDialog;
            // Built once here and reused across LoadAsync and Reset calls.
            this.ShareLinkViewModel = new ShareLinkViewModel(appService, messenger, dispatcherService, identityService, itemShareService, clipboardService, logger);
            // The command can run only while the email option is shown and at least one item is
            // stored.
            this.SendEmailCommand = new RelayCommand(this.ExecuteSendEmailCommand, this.CanExecuteSendEmailCommand);
        }

        public event EventHandler<ItemsShareChangedEventArgs> ItemsToShareChanged;

        public ShareLinkViewModel ShareLinkViewModel { get; }

        public RelayCommand SendEmailCommand { get; }

        public bool ShowSendEmailOption
        {
            get { return this.showSendEmailOption; }
            private set
            {
                if (this.showSendEmailOption == value)
                {
                    return;
                }

                this.showSendEmailOption = value;
                this.OnPropertyChanged(nameof(ShowSendEmailOption));
            }
        }

        public async Task LoadAsync(SendType sendType, ShareActionType shareActionType, Folder parentFolder, IList<Item> itemsToShare, bool showSendEmailOption)
        {
            // IsLoaded and IsBusy change only after the inner load has completed.
            this.IsBusy = true;

            this.sendType = sendType;
            this.parentFolder = parentFolder;
            this.itemsToShare = itemsToShare;
            this.ShowSendEmailOption = showSendEmailOption;

            // Changes made by the load itself are not a change of the items to share.
            this.ShareLinkViewModel.ShareItemListViewModel.SelectedItems.CollectionChanged -= this.SelectedItems_CollectionChanged;
            await this.ShareLinkViewModel.Load(sendType, shareActionType, parentFolder, itemsToShare);
            this.ShareLinkViewModel.ShareItemListViewModel.SelectedItems.CollectionChanged += this.SelectedItems_CollectionChanged;

            this.IsLoaded = true;
            this.IsBusy = false;
        }

        public override void Reset()
        {
            this.ShareLinkViewModel.ShareItemListViewModel.SelectedItems.CollectionChanged -= this.SelectedItems_CollectionChanged;
            this.ShareLinkViewModel.Reset();
            base.Reset();
        }

        private void SelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // ToList takes a copy, so later changes to SelectedItems do not alter a list that has
            // already been passed on in an event.
            this.itemsToShare = this.ShareLinkViewModel.ShareItemListViewModel.SelectedItems.ToList();
            // The send type is the one given to LoadAsync and is not worked out again from the new
            // items.
            this.ItemsToShareChanged?.Invoke(this, new ItemsShareChangedEventArgs
            {
                NewItems = this.itemsToShare,
                ParentFolder = this.parentFolder,
                SendType = this.sendType
            });
        }

        private bool CanExecuteSendEmailCommand()
        {
            // With a null list the comparison is null == true, so the result is false; an empty
            // list gives false through Any.
            return this.ShowSendEmailOption && this.itemsToShare?.Any() == true;
        }

        /// <summary>
        /// Awaits the window's dialog delegate, which completes once the dialog has been shown.
        /// </summary>
        private async void ExecuteSendEmailCommand()
        {
            await this.showEmailDialog(this.sendType, this.parentFolder, this.itemsToShare);
        }
    }
}
