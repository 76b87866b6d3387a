/*
 * Represents one folder in a selectable sync tree whose check state has three values: true means
 * the folder syncs, false means it stays cloud-only, and null means only some folders below it
 * sync. Children are loaded lazily on first expand, and each is built through the factory with a
 * starting state worked out from the shared TempSyncRootSet. Selection flows down by pushing
 * IsInternallySelected into children that are not policy-managed. It flows up because each parent
 * listens to its children's IsSelected notifications and recomputes its own state. Only user
 * changes, or changes on a policy-managed node, register a sync root.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using AutoNotifier;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Extensions;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class FolderTreeViewModel : SFViewModelBase
    {
        private readonly IItemService itemService;
        private readonly IFolderTreeViewModelFactory viewModelFactory;
        private readonly ILogger logger;
        private readonly FileSystemFolder rootFolder;
        private readonly SyncSelectionViewModel syncSelectionViewModel;
        private readonly IPermissionService permissionService;
        private readonly IModelConverter modelConverter;
        private readonly IForcedOfflineSyncDecider forcedSyncDecider;

        private readonly string LogTag = nameof(FolderTreeViewModel);

        private bool isExpanded;

        public ObservableCollection<FolderTreeViewModel> Children { get; } =
            new ObservableCollection<FolderTreeViewModel>();

        private bool isGpoManaged;

        private bool? isSelected;
        /// <summary>
        /// Holds the last state pushed down by the parent; its setter also overwrites isSelected.
        /// </summary>
        private bool? isInternallySelected = false;
        private bool showItemSize;

        public FolderTreeViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService,
            IItemService itemService, IFolderTreeViewModelFactory viewModelFactory,
            ILogger logger, IIdentityService identityService, FileSystemFolder rootFolder, SyncSelectionViewModel syncSelectionViewModel,
            IPermissionService permissionService, IModelConverter modelConverter, IForcedOfflineSyncDecider forcedSyncDecider,
            bool? initialSelectedState, bool isGpoManaged) : base(appService, messenger, dispatcherService,
            identityService)
        {
            this.itemService = itemService;
            this.viewModelFactory = viewModelFactory;
            this.logger = logger;
            this.rootFolder = rootFolder;
            this.syncSelectionViewModel = syncSelectionViewModel;
            this.permissionService = permissionService;
            this.modelConverter = modelConverter;
            this.forcedSyncDecider = forcedSyncDecider;
            this.isSelected = initialSelectedState;
            IsGpoManaged = isGpoManaged;

            Children.CollectionChanged += Children_CollectionChanged;

            OnPropertyChanged(nameof(IsSelected));

            // Item sizes are hidden for the all-shared and favorites folders.
            ShowItemSize = !rootFolder.IsAllShared() && !rootFolder.IsFavorites();

            // A policy-managed folder registers its current state as a sync root through
            // SetIsSelected (whose argument is userTriggered), even though no user acted.
            if (IsGpoManaged)
            {
                SetIsSelected(false);
            }
        }

        public string Name => rootFolder.Name.ToString();
        public long Size => rootFolder.FileSizeBytes.GetValueOrDefault();

        [AutoNotifierChanged(nameof(Expand))]
        public bool IsExpanded
        {
            get => isExpanded;
            // Only a real change reaches Expand, which starts a load when the node opens;
            // collapsing keeps the loaded children.
            set
            {
                if (isExpanded == value) return;
                isExpanded = value;
                OnPropertyChanged();
                Expand();
            }
        }

        public bool IsGpoManaged
        {
            get { return isGpoManaged; }
            private set
            {
                if (isGpoManaged != value)
                {
                    isGpoManaged = value;
                    OnPropertyChanged(nameof(CanSelect));
                    OnPropertyChanged(nameof(IsGpoManaged));
                }
            }
        }

        public bool? IsSelected
        {
            get => isSelected;
            // Has no equality check, so every assignment pushes the value to the children; true or
            // false also registers this folder as a Sync or Cloud root, while null only
            // propagates.
            set
            {
                isSelected = value;
                SetIsSelected(userTriggered: true);
            }
        }

        public bool? IsInternallySelected
        {
            get => isInternallySelected;
            // The parent uses this to push its state down; userTriggered false keeps the push from
            // registering roots, and this node's SetIsSelected carries the value on, so one click
            // cascades through every loaded descendant that is not policy-managed.
            set
            {
                isInternallySelected = value;
                isSelected = value;
                SetIsSelected(userTriggered: false);
            }
        }

        /// <summary>
        /// Selectable only when the node is not policy-managed and the permission service allows
        /// syncing this folder under its parent, which is cast to Folder.
        /// </summary>
        public bool CanSelect => !IsGpoManaged &&
                                 permissionService.CanSync(new[] { rootFolder }, (Folder)rootFolder.Parent);

        public bool ShowItemSize
        {
            get => showItemSize;
            private set
            {
                if (showItemSize != value)
                {
                    showItemSize = value;
                    OnPropertyChanged(nameof(ShowItemSize));
                }
            }
        }

        public async Task LoadAsync()
        {
            // IsBusy stops an overlapping expand from starting a second load, and IsLoaded makes
            // later expands reuse the children; a failed or throwing load leaves IsLoaded false,
            // so the next expand retries.
            if (IsLoaded || IsBusy) return;

            IsBusy = true;
            Children.Clear();

            try
            {
                var (success, childrenItems) = await itemService.TryGetChildren(rootFolder.LocalPath);

                if (success)
                {
                    // Sorted by the name string, so the order does not depend on what the service
                    // returns.
                    PreloadChildren(childrenItems.OrderBy(i => i.Name.ToString()));
                    IsLoaded = true;
                }
                else
                {
                    logger.Error($"{LogTag} Failed to load children of {rootFolder.LocalPath}");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, $"{LogTag} {e.Message}");
            }

            IsBusy = false;
        }

        public override void Reset()
        {
            base.Reset();
            foreach (var item in Children)
            {
                item.Reset();
            }

            Children.Clear();
        }

        private void PreloadChildren(System.Collections.Generic.IEnumerable<IFileSystemItem> children)
        {
            // Files and connector groups are skipped; only other folders become tree nodes.
            foreach (var child in children.Where(i => i is FileSystemFolder).Cast<FileSystemFolder>())
            {
                if (child.IsConnectorGroup())
                    continue;

                // For favorites, we need to set the root folder differently.
                // Children fetched from favorites folder will have an item with
                // actual path local path and present as the root folder.
                child.Parent = GetParentForChild(child);

                var (syncState, managedState) = GetChildState(syncSelectionViewModel.TempSyncRootSet, child);

                // The computed state and managed flag become the child's starting values; adding
                // the child to Children subscribes this node to its IsSelected changes.
                var vm = viewModelFactory.GetViewModel(child, initialSelectedState: syncState, managedState);
                Children.Add(vm);
            }

            // Recomputes this node's own state once, after all children are added.
            OnChildrenSelectionChanged();
        }

        private Folder GetParentForChild(Item child)
        {
            // To make sure navigating Favorites folder go to the parent folder, we make a fake parent with the real Id  and 
            // Url
            if (rootFolder.IsFavorites() && child.Parent.url != null)
            {
                ItemInfo itemInfo;
                try
                {
                    itemInfo = itemService
                        .GetLocalFolderWithoutNameOrPath(child.Parent.Id).Info;
                }
                catch
                {
                    // If the local lookup throws, the synthetic parent gets info built from
                    // CanDownload alone.
                    itemInfo = modelConverter.ToItemInfo(ItemAction.CanDownload);
                }

                return new Folder
                {
                    Id = child.Parent.Id,
                    Info = itemInfo,
                    url = child.Parent.url
                };
            }

            // Outside favorites, or when the child's parent has no url, the child hangs under this
            // node's folder.
            return rootFolder;
        }

        private void Children_CollectionChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove are handled; Clear raises a Reset action, which neither
            // subscribes nor unsubscribes.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (FolderTreeViewModel child in e.NewItems)
                {
                    child.PropertyChanged += ChildVm_PropertyChanged;
                }
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                foreach (FolderTreeViewModel child in e.OldItems)
                {
                    child.PropertyChanged -= ChildVm_PropertyChanged;
                }
            }
        }

        private void ChildVm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IsSelected))
            {
                return;
            }

            OnChildrenSelectionChanged();
        }

        private void OnChildrenSelectionChanged()
        {
            // A fully selected node stays selected whatever its children report; only false or
            // partial nodes are recomputed.
            if (isSelected == true)
            {
                return;
            }

            // Reads the shared sync root set rather than the children's values, so roots below
            // folders that are not loaded also count; for example, a Sync root at /A/B/C makes
            // node /A null.
            if (IsAnyChildSelectedOrPartial())
            {
                isSelected = null;
            }
            else
            {
                isSelected = false;
            }

            // Raised even when nothing changed, so this node's own parent recomputes in turn and
            // the change climbs the loaded tree; it bypasses SetIsSelected, so nothing is pushed
            // down or registered.
            OnPropertyChanged(nameof(IsSelected));
        }

        private bool IsAnyChildSelectedOrPartial()
        {
            return syncSelectionViewModel.TempSyncRootSet.Array.Any(i =>
                i.SyncReason == SyncReason.Sync && i.Path.IsDescendantOfExclusive(rootFolder.LocalPath));
        }

        private void Expand()
        {
            if (IsExpanded)
            {
                LoadAsync().Forget();
            }
        }

        public void SetIsSelected(bool userTriggered)
        {
            foreach (FolderTreeViewModel child in Children)
            {
                // Policy-managed children keep their own state; the handler is detached during the
                // push so the child's notification does not re-enter OnChildrenSelectionChanged
                // here mid-update.
                if (!child.IsGpoManaged)
                {
                    child.PropertyChanged -= ChildVm_PropertyChanged;
                    child.IsInternallySelected = isSelected;
                    child.PropertyChanged += ChildVm_PropertyChanged;
                }
            }

            if (isSelected != null)
            {
                // Internal pushes register no root, but a policy-managed node records its state
                // even then.
                if (userTriggered || IsGpoManaged)
                {
                    var syncReason = SyncReason.Cloud;
                    if (isSelected.Value)
                    {
                        syncReason = SyncReason.Sync;
                    }

                    // true maps to Sync and false to Cloud; the call is not awaited, so the root
                    // set may update after this method returns.
                    syncSelectionViewModel.AddSyncRoot(rootFolder, syncReason).Forget();
                }
            }

            OnPropertyChanged(nameof(IsSelected));
        }


        /// <summary>
        /// The loop breaks on an exact path match. Otherwise the nearest ancestor root decides, and
        /// a Sync root below the child gives null when no nearer Sync ancestor covers it.
        /// </summary>
        private (bool? syncState, bool managedState) GetChildState(SyncRootSet syncRootSet,
            FileSystemFolder child)
        {
            var ancestors = syncRootSet.Array.Where(r => r.Path.IsAncestorOfExclusive(child.LocalPath)).ToList();
            // Keeps the ancestor that lies above no other ancestor, which is the deepest one;
            // FirstOrDefault gives null when there are no ancestors.
            var nearestReason = ancestors.Where(a => !ancestors.Any(o => a.Path.IsAncestorOfExclusive(o.Path)))
                .Select(a => (SyncReason?)a.SyncReason).FirstOrDefault();
            var hasSyncedDescendant = syncRootSet.Array.Any(r =>
                r.SyncReason == SyncReason.Sync && r.Path.IsDescendantOfExclusive(child.LocalPath));
            // Example: with roots /A Sync, /A/B Cloud and /A/B/C/D Sync, child /A/B/C has nearest
            // ancestor /A/B (Cloud), and the Sync root below it gives null; child /A/E gets true
            // from /A.
            bool? syncState = nearestReason == SyncReason.Sync ? true : (hasSyncedDescendant ? (bool?)null : false);
            // A child of a policy-managed node counts as managed too, as do folders the decider
            // flags by Id.
            var managedState = IsGpoManaged || forcedSyncDecider.IsGpoManagedFolder(child.Id);
            
            // first look through all sync roots for a match
            foreach (var syncRoot in syncRootSet.Array)
            {
                // exactly the same
                if (syncRoot.Path == child.LocalPath)
                {
                    // An exact root overrides the inherited value: with /A Sync and /A/B Cloud,
                    // child /A/B gets false.
                    syncState = syncRoot.SyncReason == SyncReason.Sync;
                    break;
                }

            }

            return (syncState, managedState);

        }
    }
}
