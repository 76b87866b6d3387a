/*
 * Drives the bundle share control: it holds a file list of the items being shared and two commands
 * that open a get-link dialog or a send-email dialog through delegates the caller supplies. Load
 * stores the items, derives their parent folder, fills the file list and subscribes to its
 * ItemsToShareChanged event, and Cleanup removes that subscription. Later list edits refresh the
 * stored items, folder and send type, and can hand off to a single-item share window. Both
 * commands run only while the view model is not busy and has at least one item, and each keeps
 * IsBusy set while its dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using MeldaRix.Client.Windows.Util;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    /// <summary>
    /// Value type grouping the subject, message, share options and contacts of an email share;
    /// copying it copies the Contacts reference, so every copy points at the same collection.
    /// </summary>
    public struct SendEmailInformation
    {
        public string EmailSubject { get; set; }
        public string EmailMessage { get; set; }
        public ShareOptions ShareOptions { get; set; }
        public ObservableCollection<ContactViewModel> Contacts { get; set; }
    }

    public class ShareBundleControlViewModel : ShareViewModelBase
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
        
        private RelayCommand getLinkCommand;
        public RelayCommand GetLinkCommand
        {
            get { return this.getLinkCommand; }
            private set
            {
                if (this.getLinkCommand == value)
                {
                    return;
                }

                this.getLinkCommand = value;
                this.OnPropertyChanged(nameof(GetLinkCommand));
            }
        }

        private RelayCommand sendEmailCommand;
        public RelayCommand SendEmailCommand
        {
            get { return this.sendEmailCommand; }
            private set
            {
                if (this.sendEmailCommand == value)
                {
                    return;
                }

                this.sendEmailCommand = value;
                this.OnPropertyChanged(nameof(SendEmailCommand));
            }
        }

        /// <summary>
        /// The parent folder of all ItemsToShare.
        /// </summary>
        private Folder parentFolder;

        /// <summary>
        /// Set by Load and replaced on every file list change, then handed to both dialogs along
        /// with the parent folder and items.
        /// </summary>
        private SendType sendType;

        /// <summary>
        /// The commands await these caller-supplied delegates rather than building the dialogs
        /// themselves.
        /// </summary>
        private readonly ShowDialogDelegate showLinkDialog;
        private readonly ShowDialogDelegate showEmailDialog;

        public ShareBundleControlViewModel(IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            ITransferQueue transferQueue,
            IInternalActionService internalActionService,
            ICapabilityService capabilityService,
            IActionService actionService,
            ILogger logger,
            ShowDialogDelegate showLinkDialog,
            ShowDialogDelegate showEmailDialog)
            : base(appService, messenger, dispatcherService, identityService)
        {
            // Re-queries both commands on each IsBusy change so bound buttons disable while work
            // runs. The null-conditional calls matter because this handler is attached before the
            // commands exist, so an IsBusy notification during construction would otherwise
            // dereference null.
            this.PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case nameof(IsBusy):
                        this.GetLinkCommand?.RaiseCanExecuteChanged();
                        this.SendEmailCommand?.RaiseCanExecuteChanged();
                        break;
                }
            };

            this.showLinkDialog = showLinkDialog;
            this.showEmailDialog = showEmailDialog;

            this.GetLinkCommand = new RelayCommand(
                this.ExecuteGetLinkCommand,
                this.CanExecuteGetLinkCommand);
            this.SendEmailCommand = new RelayCommand(
                this.ExecuteSendEmailCommand,
                this.CanExecuteSendEmailCommand);

            this.FileListViewModel = new FileListViewModel(
                appService,
                messenger,
                dispatcherService,
                identityService,
                transferQueue,
                internalActionService,
                capabilityService,
                actionService, logger, this.SetBusy);
        }

        /// <summary>
        /// The commands stay disabled until this has supplied items. RequestItems is rejected with
        /// ArgumentException; every other send type is accepted.
        /// </summary>
        public void Load(IList<Item> itemsToShare, Folder parentFolder, SendType sendType, IAddMoreItemsActions addMoreItemsActions = null)
        {
            this.IsBusy = true;

            if (sendType == SendType.RequestItems)
            {
                throw new ArgumentException($"{nameof(SendType.RequestItems)} is not a supported {nameof(SendType)}", nameof(sendType));
            }

            this.ItemsToShare = itemsToShare;
            this.parentFolder = this.GetParentFolderForItems(this.ItemsToShare);
            this.sendType = sendType;

            // true is the flag that ShareBundleLinkControlViewModel forwards as canModifyItemList,
            // so this control always loads the list as modifiable.
            this.FileListViewModel.LoadFileList(itemsToShare, true, addMoreItemsActions);

            // Each call adds one subscription, and Cleanup removes one.
            this.FileListViewModel.ItemsToShareChanged += this.FileListViewModel_ItemsToShareChanged;

            this.IsLoaded = true;
            this.IsBusy = false;
        }

        public override void Cleanup()
        {
            this.FileListViewModel.ItemsToShareChanged -= this.FileListViewModel_ItemsToShareChanged;

            base.Cleanup();
        }

        /// <summary>
        /// Keeps the stored items, folder and send type in step with the file list, so the commands
        /// always act on the current selection. It switches to the single-share window only when
        /// exactly one item remains, the send type is its default value and the parent folder is
        /// not a connector item; for example, trimming three items in an ordinary folder down to
        /// one, with the default send type, switches, while two remaining items stay here.
        /// </summary>
        private void FileListViewModel_ItemsToShareChanged(object sender, ItemsShareChangedEventArgs e)
        {
            this.ItemsToShare = e.NewItems;
            this.parentFolder = e.ParentFolder;
            this.sendType = e.SendType;

            if (this.ItemsToShare.Count == 1 && this.sendType == default(SendType) &&
                this.parentFolder.IsConnectorItem() == false)
            {
                this.OnChangeToSingleShareWindow(e);
            }
        }

        private bool CanExecuteGetLinkCommand()
        {
            // A null or empty ItemsToShare gives false, because ?.Any() yields null or false,
            // neither equal to true.
            return this.IsBusy == false && this.ItemsToShare?.Any() == true;
        }

        /// <summary>
        /// The finally block clears IsBusy even if the dialog task faults, re-enabling both
        /// commands before the exception leaves this async void method.
        /// </summary>
        private async void ExecuteGetLinkCommand()
        {
            this.IsBusy = true;

            try
            {
                await this.showLinkDialog(this.sendType, this.parentFolder, this.ItemsToShare);
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        private bool CanExecuteSendEmailCommand()
        {
            return this.IsBusy == false && this.ItemsToShare?.Any() == true;
        }

        /// <summary>
        /// Same busy pattern as the link command, but awaits the email dialog with the same send
        /// type, folder and items.
        /// </summary>
        private async void ExecuteSendEmailCommand()
        {
            this.IsBusy = true;

            try
            {
                await this.showEmailDialog(this.sendType, this.parentFolder, this.ItemsToShare);
            }
            finally
            {
                this.IsBusy = false;
            }
        }
    }
}
