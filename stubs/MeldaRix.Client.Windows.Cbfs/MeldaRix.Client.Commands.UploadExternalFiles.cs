// Stand-in for the product's shared library: MeldaRix.Client.Commands.UploadExternalFilesViewModel (here because it uploads through the drive's transfer queue).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Commands
{
    /// <summary>
    /// Items chosen for a share: items already on the server and local files, which are uploaded
    /// into the destination folder before the share is made. The completion action set by the
    /// derived view model runs once the uploads are done.
    /// </summary>
    public class UploadExternalFilesViewModel : SFViewModelBase
    {
        protected readonly object LockObject = new object();

        protected readonly ObservableCollection<Item> selectedItems = new ObservableCollection<Item>();

        /// <summary>
        /// The server items of the share once the uploads are done.
        /// </summary>
        protected readonly List<Item> meldaRixItems = new List<Item>();

        protected bool actionFailed;

        private readonly ITransferQueue transferQueue;
        private readonly IInternalActionService internalActionService;
        private Folder destination;
        private bool canUploadToDestination;
        private bool isFrozen;
        private bool isEncryptedEmail;
        private bool hasEncryptedEmailViolation;
        private bool isRunning;
        private bool cancelled;

        public UploadExternalFilesViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, ITransferQueue transferQueue, IInternalActionService internalActionService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.transferQueue = transferQueue;
            this.internalActionService = internalActionService;
            selectedItems.CollectionChanged += (sender, args) => SelectedItemsChanged?.Invoke(this, args);
            CancelCommand = new RelayCommand(ExecuteCancelCommand);
        }

        public event NotifyCollectionChangedEventHandler SelectedItemsChanged;

        /// <summary>
        /// Raised after the uploads, with whether they all succeeded.
        /// </summary>
        public event EventHandler<bool> ItemsUploaded;

        public string Key { get; private set; }

        public RelayCommand CancelCommand { get; }

        public ObservableCollection<Item> SelectedItems => selectedItems;

        public Folder Destination
        {
            get => destination;
            protected set => Set(ref destination, value);
        }

        public bool CanUploadToDestination
        {
            get => canUploadToDestination;
            protected set => Set(ref canUploadToDestination, value);
        }

        /// <summary>
        /// True while the uploads run; nothing can be changed then.
        /// </summary>
        public bool IsFrozen
        {
            get => isFrozen;
            private set => Set(ref isFrozen, value);
        }

        public bool IsEncryptedEmail
        {
            get => isEncryptedEmail;
            set => Set(ref isEncryptedEmail, value);
        }

        public bool HasEncryptedEmailViolation
        {
            get => hasEncryptedEmailViolation;
            set => Set(ref hasEncryptedEmailViolation, value);
        }

        public bool HasConnectorItems => selectedItems.Any(CoreUtils.IsConnectorItem);

        protected Dictionary<MountPointPath, Item> ItemsToUpload { get; } = new Dictionary<MountPointPath, Item>();

        protected IEnumerable<Item> MeldaRixItems => meldaRixItems;

        protected Func<bool, Task> CurrentCompleteAction { get; set; }

        /// <summary>
        /// The local path of the encrypted email's message file while it is queued.
        /// </summary>
        protected string EeFileLocalPath { get; set; }

        public async Task LoadAsync(string key, List<Item> items, Folder parentFolder, ShareActionType shareActionType)
        {
            IsBusy = true;
            try
            {
                Key = key;
                Destination = parentFolder ?? items.FirstOrDefault()?.Parent as Folder;
                // The derived view model makes in InnerLoadAsync what the items are handed on to.
                await InnerLoadAsync();
                AddExistingItems(items);
                IsLoaded = true;
            }
            finally
            {
                IsBusy = false;
            }

            UpdateCommands();
        }

        /// <summary>
        /// The selection becomes the new items; local files chosen so far are kept.
        /// </summary>
        public void ReplaceExistingItems(List<Item> newItems)
        {
            foreach (var item in selectedItems.Where(i => !ItemsToUpload.ContainsValue(i)).ToList())
            {
                selectedItems.Remove(item);
            }

            AddExistingItems(newItems);
            UpdateCommands();
        }

        /// <summary>
        /// Adds local files to upload; paths that are not files are skipped.
        /// </summary>
        public Task AddPaths(IEnumerable<string> paths)
        {
            foreach (var path in paths.Where(MountPointPath.IsValidMountPointPath))
            {
                AddExternalPath(new MountPointPath(path), selectedItems, true);
            }

            UpdateCommands();
            return Task.CompletedTask;
        }

        /// <summary>
        /// A drop is valid when it carries files and the destination takes uploads.
        /// </summary>
        public virtual bool IsValidDrop(DragEventArgs e)
        {
            return CanUploadToDestination && !IsFrozen && e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop);
        }

        /// <summary>
        /// No screen shows the progress of the uploads, so the status messages are not counted.
        /// </summary>
        public void OnStatusMessageReceived(TransferStatusMessage message)
        {
        }

        public override void Reset()
        {
            base.Reset();
            lock (LockObject)
            {
                selectedItems.Clear();
                meldaRixItems.Clear();
                ItemsToUpload.Clear();
                CurrentCompleteAction = null;
                actionFailed = false;
                isRunning = false;
                cancelled = false;
            }

            // Key stays: the derived reset still needs it to release what it resolved by it.
            Destination = null;
            CanUploadToDestination = false;
            IsFrozen = false;
            IsEncryptedEmail = false;
            HasEncryptedEmailViolation = false;
            EeFileLocalPath = null;
        }

        protected virtual Task InnerLoadAsync()
        {
            return Task.CompletedTask;
        }

        protected virtual void UpdateCommands()
        {
        }

        protected virtual bool CanAddExistingItem(Item item)
        {
            return item != null;
        }

        protected virtual bool CanAddExistingItems(List<Item> items, Item parent)
        {
            return items.All(i => i != null);
        }

        /// <summary>
        /// Drops the chosen items and any upload not yet started.
        /// </summary>
        protected virtual void ExecuteCancelCommand()
        {
            lock (LockObject)
            {
                cancelled = true;
            }

            RestoreInitialState();
            Reset();
        }

        /// <summary>
        /// Queues a local file for upload into the destination; with addToSelection it also shows
        /// among the chosen items. A missing file is skipped.
        /// </summary>
        protected void AddExternalPath(MountPointPath path, IList<Item> items, bool addToSelection)
        {
            var fileInfo = new FileInfo(path.ToString());
            if (!fileInfo.Exists || ItemsToUpload.ContainsKey(path))
            {
                return;
            }

            var file = new Api.Client.Models.File
            {
                Parent = Destination,
                Name = fileInfo.Name,
                FileName = fileInfo.Name,
                FileSizeBytes = fileInfo.Length
            };
            ItemsToUpload.Add(path, file);
            if (addToSelection)
            {
                items?.Add(file);
            }
        }

        protected void InitializeProgressTrackingData()
        {
        }

        /// <summary>
        /// Uploads the queued files into the destination, then completes: the server items of the
        /// share are the chosen server items and the uploaded files.
        /// </summary>
        protected async Task UploadAsync()
        {
            lock (LockObject)
            {
                if (isRunning)
                {
                    return;
                }

                isRunning = true;
                cancelled = false;
                actionFailed = false;
                meldaRixItems.Clear();
                meldaRixItems.AddRange(selectedItems.Where(i => !ItemsToUpload.ContainsValue(i)));
            }

            IsFrozen = true;
            if (ItemsToUpload.Count > 0)
            {
                if (Destination?.url == null)
                {
                    actionFailed = true;
                }
                else
                {
                    var tasks = ItemsToUpload.Keys.ToList().Select(path => transferQueue.EnqueueExternalUpload(path, Destination.url)).ToList();
                    foreach (var task in tasks)
                    {
                        var status = await task;
                        if (status == TransferStatus.Complete && task.Item != null)
                        {
                            meldaRixItems.Add(task.Item);
                        }
                        else
                        {
                            actionFailed = true;
                        }
                    }

                    if (Destination.Id != null)
                    {
                        await internalActionService.RefreshFolderById(Destination.Id);
                    }
                }
            }

            UploadComplete();
        }

        /// <summary>
        /// Runs the completion action with whether the uploads succeeded, then tells listeners.
        /// </summary>
        protected virtual async void UploadComplete()
        {
            ResetFlags();
            if (CurrentCompleteAction != null && ShouldExecuteCurrentCompleteAction())
            {
                await CurrentCompleteAction(!actionFailed);
            }

            CurrentCompleteAction = null;
            OnItemsUploaded();
            RestoreInitialState();
        }

        protected void ResetFlags()
        {
            lock (LockObject)
            {
                isRunning = false;
            }
        }

        /// <summary>
        /// A cancelled share runs no completion action.
        /// </summary>
        protected bool ShouldExecuteCurrentCompleteAction()
        {
            lock (LockObject)
            {
                return !cancelled;
            }
        }

        protected void OnItemsUploaded()
        {
            ItemsUploaded?.Invoke(this, !actionFailed);
        }

        /// <summary>
        /// Lets the user change the share again.
        /// </summary>
        protected void RestoreInitialState()
        {
            IsFrozen = false;
            IsBusy = false;
            UpdateCommands();
        }

        private void AddExistingItems(List<Item> items)
        {
            if (items == null || items.Count == 0)
            {
                return;
            }

            var toAdd = CanAddExistingItems(items, items[0].Parent)
                ? items
                : items.Where(CanAddExistingItem).ToList();
            foreach (var item in toAdd.Where(i => !selectedItems.Any(s => s.Id != null && s.Id == i.Id)))
            {
                selectedItems.Add(item);
            }
        }
    }
}
