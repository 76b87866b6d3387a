/*
 * Tracks two sync selections: the saved one held by the sync service and a temporary editable
 * copy. Each has a size, so a selection change can be shown before it is saved. LoadAsync computes
 * the saved size. LoadTempStateAsync copies the service's roots into TempSyncRootSet. AddSyncRoot
 * replaces that set with a recalculated one. SaveCommand applies the temporary set to the sync
 * service, rereads the saved size and raises SyncSelectionSavedEvent. AddSyncRoot and saving read
 * TempSyncRootSet, so LoadTempStateAsync has to run first; ResetTempState discards the temporary
 * state.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using MeldaRix.Client.Windows.Util.Extensions;
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class SyncSelectionViewModel : SFViewModelBase
    {
        private readonly IItemService itemService;
        private readonly ISyncService syncService;
        private SyncRootSet tempSyncRootSet;
        private long savedSyncSelectionSize;
        private long tempSyncSelectionSize;
        private AsyncRelayCommand saveCommand;

        /// <summary>
        /// Raised at the end of every save, after SavedSyncSelectionSize has been recomputed.
        /// </summary>
        public event EventHandler SyncSelectionSavedEvent;

        public SyncRootSet TempSyncRootSet
        {
            get
            {
                return tempSyncRootSet;
            }

            set
            {
                if (tempSyncRootSet != value)
                {
                    tempSyncRootSet = value;
                    OnPropertyChanged("TempSyncRootSet");
                }
            }
        }
        public long SavedSyncSelectionSize
        {
            get
            {
                return savedSyncSelectionSize;
            }
            private set
            {
                if (savedSyncSelectionSize != value)
                {
                    savedSyncSelectionSize = value;
                    OnPropertyChanged("SavedSyncSelectionSize");
                }
            }
        }
        public long TempSyncSelectionSize
        {
            get
            {
                return tempSyncSelectionSize;
            }
            private set
            {
                if (tempSyncSelectionSize != value)
                {
                    tempSyncSelectionSize = value;
                    OnPropertyChanged("TempSyncSelectionSize");
                }
            }
        }

        public SyncSelectionViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IItemService itemService,
            ISyncService syncService,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.itemService = itemService;
            this.syncService = syncService;
        }

        [AutoNotifier.AutoCommand]
        public AsyncRelayCommand SaveCommand => saveCommand ?? (saveCommand = new AsyncRelayCommand(ExecuteSaveCommand));

        public async Task LoadAsync()
        {
            SavedSyncSelectionSize = await GetSyncSelectionSize(syncService.SyncRoots);
            IsLoaded = true;
            IsVisible = true;
        }

        /// <summary>
        /// Clears only the saved-size state and flags. Temporary state is cleared separately by
        /// ResetTempState.
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            SavedSyncSelectionSize = 0;
            IsLoaded = false;
            IsVisible = false;
        }

        /// <summary>
        /// Loads the saved state on first use, then starts the temporary set as a copy of the sync
        /// service's current roots.
        /// </summary>
        public async Task LoadTempStateAsync()
        {
            if (!IsLoaded)
            {
                await LoadAsync();
            }
            TempSyncRootSet = new SyncRootSet(syncService.SyncRoots);

            TempSyncSelectionSize = await GetSyncSelectionSize(TempSyncRootSet.Array);
        }

        public void ResetTempState()
        {
            TempSyncRootSet = null;
            TempSyncSelectionSize = 0;
        }

        /// <summary>
        /// Requires TempSyncRootSet to be non-null. Each call builds a new set, so the property
        /// setter's reference comparison always raises the change. The size is then recomputed from
        /// the whole set.
        /// </summary>
        public async Task AddSyncRoot(IFileSystemItem item, SyncReason syncReason)
        {
            TempSyncRootSet = new SyncRootSet(TempSyncRootSet.Recalculate(item.LocalPath, item.LocalId, syncReason));
            TempSyncSelectionSize = await GetSyncSelectionSize(TempSyncRootSet.Array);
        }

        private async Task ExecuteSaveCommand()
        {
            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetSyncSelectionSaved());
            syncService.TryApplySyncRoots(TempSyncRootSet);
            // The saved size is read back from syncService.SyncRoots, not from TempSyncRootSet, so
            // it reflects what the service holds after the apply.
            SavedSyncSelectionSize = await GetSyncSelectionSize(syncService.SyncRoots);
            SyncSelectionSavedEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A default or empty array yields 0. Roots are reduced to one per Id. Roots with a default
        /// path, or whose item is missing or has no size, contribute nothing. Sync roots add the
        /// item's size and roots with any other reason subtract it. The total is clamped at 0. For
        /// example, a Sync root of 500 bytes and another root of 200 give 300, while the 200 root
        /// alone gives -200, returned as 0.
        /// </summary>
        private async Task<long> GetSyncSelectionSize(ImmutableArray<SyncRoot> syncRoots)
        {
            var size = 0L;

            if (syncRoots == default(ImmutableArray<SyncRoot>) || syncRoots.Length == 0)
            {
                return size;
            }

            foreach (var root in syncRoots.DistinctBy(i => i.Id))
            {
                if (root.Path != default(Models.Types.InternalPath))
                {
                    // Each remaining root costs one awaited item lookup, done in sequence.
                    var item = await itemService.GetAsync(root.Path);
                    if (item != null && item.FileSizeBytes != null)
                    {
                        if (root.SyncReason == Models.Enums.SyncReason.Sync)
                        {
                            size += item.FileSizeBytes.Value;
                        }
                        else
                        {
                            size -= item.FileSizeBytes.Value;
                        }
                    }
                }
            }

            return size < 0 ? 0 : size;
        }

    }
}
