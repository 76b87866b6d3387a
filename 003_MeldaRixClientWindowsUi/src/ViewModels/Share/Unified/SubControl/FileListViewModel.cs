using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    /// <summary>
    /// The list of items of a bundle share. Removing items from an editable list, or adding local
    /// files to it, raises ItemsToShareChanged with the items now in it, their folder and the send
    /// type they make.
    /// </summary>
    public class FileListViewModel : SFViewModelBase, IAddMoreItemsActions
    {
        private readonly ITransferQueue transferQueue;
        private IList<Item> items = new List<Item>();
        private Folder parentFolder;
        private IAddMoreItemsActions addMoreItemsActions;
        private bool addMoreItemsVisibility;

        public FileListViewModel(IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            ITransferQueue transferQueue,
            IInternalActionService internalActionService,
            ICapabilityService capabilityService,
            IActionService actionService,
            ILogger logger,
            Action<bool> setBusy)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.transferQueue = transferQueue;
            this.ViewItemsControlViewModel = new ViewItemsControlViewModel(appService, messenger, dispatcherService, identityService);
            this.ViewItemsControlViewModel.ItemsDeleted += this.ViewItemsControlViewModel_ItemsDeleted;
        }

        public event EventHandler<ItemsShareChangedEventArgs> ItemsToShareChanged;

        public ViewItemsControlViewModel ViewItemsControlViewModel { get; }

        /// <summary>
        /// True when the list can be changed, which is when more items may be added too.
        /// </summary>
        public bool AddMoreItemsVisibility
        {
            get { return this.addMoreItemsVisibility; }
            private set
            {
                if (this.addMoreItemsVisibility == value)
                {
                    return;
                }

                this.addMoreItemsVisibility = value;
                this.OnPropertyChanged(nameof(AddMoreItemsVisibility));
            }
        }

        public void LoadFileList(IList<Item> itemsToShare, bool canModifyItemList, IAddMoreItemsActions addMoreItemsActions)
        {
            this.items = itemsToShare?.ToList() ?? new List<Item>();
            // The items of a share come from one folder, which stays theirs as items are removed.
            this.parentFolder = this.items.FirstOrDefault()?.Parent as Folder;
            this.addMoreItemsActions = addMoreItemsActions;
            this.AddMoreItemsVisibility = canModifyItemList;

            this.ViewItemsControlViewModel.Load(this.items, canModifyItemList == false);
            this.IsLoaded = true;
        }

        /// <summary>
        /// The files go into the folder of the items; those the server did not take are left out.
        /// </summary>
        public async Task AddFilesAsync(IList<string> paths)
        {
            var uploads = paths.Select(path => this.transferQueue.EnqueueExternalUpload(new MountPointPath(path), this.parentFolder.url)).ToList();
            var uploaded = new List<Item>();
            foreach (var upload in uploads)
            {
                if (await upload == TransferStatus.Complete && upload.Item != null)
                {
                    uploaded.Add(upload.Item);
                }
            }

            // A new list, as a removal makes, so that those who keep the old one see the change.
            this.items = this.items.Concat(uploaded).ToList();
            // Reloading the list raises no ItemsDeleted.
            this.ViewItemsControlViewModel.Load(this.items, this.AddMoreItemsVisibility == false);
            this.OnItemsToShareChanged();
        }

        public override void Cleanup()
        {
            this.ViewItemsControlViewModel.ItemsDeleted -= this.ViewItemsControlViewModel_ItemsDeleted;
            this.ViewItemsControlViewModel.Cleanup();
            base.Cleanup();
        }

        /// <summary>
        /// Files alone are sent as files; any folder among them makes a mixed send.
        /// </summary>
        private static SendType GetSendType(IList<Item> items)
        {
            return items.All(i => i is File) ? SendType.SendFile : SendType.SendMixed;
        }

        private void ViewItemsControlViewModel_ItemsDeleted(object sender, ItemsDeletedEventArgs e)
        {
            var removedIds = new HashSet<string>(e.RemovedItems.Select(i => i.Id));
            this.items = this.items.Where(i => removedIds.Contains(i.Id) == false).ToList();
            this.OnItemsToShareChanged();
        }

        private void OnItemsToShareChanged()
        {
            this.ItemsToShareChanged?.Invoke(this, new ItemsShareChangedEventArgs
            {
                NewItems = this.items,
                ParentFolder = this.parentFolder,
                AddMoreItemsActions = this.addMoreItemsActions,
                SendType = GetSendType(this.items)
            });
        }
    }
}
