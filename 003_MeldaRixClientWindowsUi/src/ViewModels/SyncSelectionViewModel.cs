/*
 * Lets the user edit which items sync and shows the total size before and after saving. LoadAsync
 * sizes the sync roots currently applied. LoadTempStateAsync copies those roots into
 * TempSyncRootSet, which AddSyncRoot then recalculates for each item the user includes or
 * excludes, so it must run before AddSyncRoot or saving. Saving hands the working set to the sync
 * service and raises SyncSelectionSavedEvent, and ResetTempState discards the working set.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using MeldaRix.Client.Windows.Util.Extensions;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class SyncSelectionViewModel : SFViewModelBase
    {
        private readonly IItemService itemService;
        private readonly ISyncService syncService;
        private readonly IPathHelper pathHelper;

        /// <summary>
        /// The working copy edited before saving; it is null until LoadTempStateAsync runs and
        /// again after ResetTempState.
        /// </summary>
        private SyncRootSet tempSyncRootSet;
        private long savedSyncSelectionSize;
        private long tempSyncSelectionSize;
        private AsyncRelayCommand saveCommand;

        public SyncSelectionViewModel(IAppService appService,
                                      IMessenger messenger,
                                      IUIDispatcherService dispatcherService,
                                      IItemService itemService,
                                      ISyncService syncService,
                                      IIdentityService identityService,
                                      IPathHelper pathHelper)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.itemService = itemService;
            this.syncService = syncService;
            this.pathHelper = pathHelper;
        }

        public event EventHandler SyncSelectionSavedEvent;

        public SyncRootSet TempSyncRootSet
        {
            get => tempSyncRootSet;
            set
            {
                if (ReferenceEquals(tempSyncRootSet, value))
                    return;

                tempSyncRootSet = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The cumulative file size of items currently set to sync
        /// </summary>
        public long SavedSyncSelectionSize
        {
            get => savedSyncSelectionSize;
            private set
            {
                if (savedSyncSelectionSize == value)
                    return;

                savedSyncSelectionSize = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The cumulative file size of items if current changes are saved
        /// </summary>
        public long TempSyncSelectionSize
        {
            get => tempSyncSelectionSize;
            private set
            {
                if (tempSyncSelectionSize == value)
                    return;

                tempSyncSelectionSize = value;
                OnPropertyChanged();
            }
        }

        [AutoNotifier.AutoCommand]
        public AsyncRelayCommand SaveCommand => saveCommand ??= new AsyncRelayCommand(ExecuteSaveCommand);

        public async Task LoadAsync()
        {
            // Computed from the roots the sync service holds now, not from the working copy.
            SavedSyncSelectionSize = await GetSyncSelectionSize(syncService.SyncRoots);
            IsLoaded = true;
            IsVisible = true;
        }

        public override void Reset()
        {
            base.Reset();

            // Clears only the saved state; the working copy and its size stay until
            // ResetTempState.
            SavedSyncSelectionSize = 0;
            IsLoaded = false;
            IsVisible = false;
        }

        public async Task LoadTempStateAsync()
        {
            // Loads the saved size first if needed, so both totals are available.
            if (!IsLoaded)
                await LoadAsync();

            // A new set built from the current roots, so edits leave the service's roots alone
            // until saving.
            TempSyncRootSet = new SyncRootSet(syncService.SyncRoots);
            TempSyncSelectionSize = await GetSyncSelectionSize(TempSyncRootSet.Array);
        }

        public void ResetTempState()
        {
            TempSyncRootSet = null;
            TempSyncSelectionSize = 0;
        }

        public async Task AddSyncRoot(IFileSystemItem item, SyncReason syncReason)
        {
            // Recalculate folds the item's path, local id and reason into the set, and the result
            // is wrapped in a new SyncRootSet so the property raises a change. The size is then
            // recomputed over the whole set.
            TempSyncRootSet = new SyncRootSet(TempSyncRootSet.Recalculate(item.LocalPath, item.LocalId, syncReason));
            TempSyncSelectionSize = await GetSyncSelectionSize(TempSyncRootSet.Array);
        }

        private Task ExecuteSaveCommand()
        {
            // The event is reported before the roots are applied, and SyncSelectionSavedEvent is
            // raised whatever TryApplySyncRoots returns.
            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetSyncSelectionSaved());

            syncService.TryApplySyncRoots(TempSyncRootSet);
            SyncSelectionSavedEvent?.Invoke(this, EventArgs.Empty);
            // The work is synchronous, so an already completed task is returned.
            return Task.FromResult(true);
        }

        private async Task<long> GetSyncSelectionSize(ImmutableArray<SyncRoot> syncRoots)
        {
            long size = 0;

            // A default ImmutableArray has no backing array and Length would throw on it, so it is
            // checked first.
            if (syncRoots == default || syncRoots.Length == 0)
                return size;

            // One root per Id. Roots with no path, roots under favorites, roots that do not
            // resolve to an Item and roots with no known size are skipped.
            foreach (var root in syncRoots.DistinctBy(i => i.Id))
            {
                if (root.Path == default)
                    continue;

                if (await pathHelper.IsPathRootedInFavorites(root.Path))
                    continue;

                var item = await itemService.GetAsync(root.Path);

                if (item is not Item meldaRixItem)
                    continue;

                if (!meldaRixItem.FileSizeBytes.HasValue)
                    continue;

                // Sync roots add their size and any other reason subtracts it: a 500-byte synced
                // folder and a 200-byte excluded file give 300.
                if (root.SyncReason == SyncReason.Sync)
                    size += meldaRixItem.FileSizeBytes.Value;
                else
                    size -= meldaRixItem.FileSizeBytes.Value;
            }

            // Exclusions alone can push the total below zero; for example, a single 200-byte
            // exclusion gives -200, which is reported as 0.
            return size < 0 ? 0 : size;
        }
    }
}
