using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    /// <summary>
    /// The list of items of a bundle share. Removing items from an editable list raises
    /// ItemsToShareChanged with the items left, their folder and the send type they make.
    /// </summary>
    public class FileListViewModel : SFViewModelBase
    {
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
