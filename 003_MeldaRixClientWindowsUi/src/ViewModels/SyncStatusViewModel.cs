/*
 * Tracks the progress of sync downloads by counting queued and completed transfers from batched
 * transfer status messages, and reflects the paused state reported by the sync transfer queue.
 * Load subscribes to both sources and Reset unsubscribes and zeroes the counters; the app's login
 * and logout events trigger these through the dispatcher service. The counters change on the
 * thread that delivers the batch, while IsSyncing and IsPaused are set through the dispatcher.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Transfer;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.Helpers;
using System;
using System.Collections.Immutable;
using System.Windows;
using MeldaRix.Client.Windows.Ui.ContextMenu;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class SyncStatusViewModel : SFViewModelBase
    {
        private readonly ITransferMessageAggregator transferMessageAggregator;
        private readonly ISfWindowsApp currentApp;
        private readonly ISyncTransferQueue syncTransferQueue;
        private long itemsCompleted;
        private long totalItems;
        private bool isSyncing;
        private bool isPaused;

        public SyncStatusViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            ITransferMessageAggregator transferMessageAggregator,
            ISfWindowsApp currentApp,
            ISyncTransferQueue syncTransferQueue,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.transferMessageAggregator = transferMessageAggregator;
            this.currentApp = currentApp;
            this.syncTransferQueue = syncTransferQueue;

            // These subscriptions last for the lifetime of the view model; nothing in this class
            // removes them.
            this.currentApp.LoginFinished += CurrentApp_LoginFinished;
            this.currentApp.LogoutFinished += CurrentApp_LogoutFinished;
        }

        public long ItemsCompleted
        {
            get
            {
                return itemsCompleted;
            }
            private set
            {
                if (itemsCompleted != value)
                {
                    itemsCompleted = value;
                    OnPropertyChanged("ItemsCompleted");
                }
            }
        }
        public long TotalItems
        {
            get
            {
                return totalItems;
            }
            private set
            {
                if (totalItems != value)
                {
                    totalItems = value;
                    OnPropertyChanged("TotalItems");
                }
            }
        }
        public bool IsSyncing
        {
            get
            {
                return isSyncing;
            }
            private set
            {
                if (isSyncing != value)
                {
                    isSyncing = value;
                    OnPropertyChanged("IsSyncing");
                }
            }
        }
        public bool IsPaused
        {
            get
            {
                return isPaused;
            }
            private set
            {
                if (isPaused != value)
                {
                    isPaused = value;
                    OnPropertyChanged("IsPaused");
                }
            }
        }

        /// <summary>
        /// Unsubscribing stops further counting, so counters zeroed here stay at 0 until the next
        /// Load.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            ItemsCompleted = 0;
            TotalItems = 0;
            transferMessageAggregator.AggregationAvailable -= HandleTransferMessageAggration;
            syncTransferQueue.SyncStatusChanged -= SyncTransferQueue_SyncStatusChanged;

            IsLoaded = false;
        }

        /// <summary>
        /// Once loaded, further calls do nothing. Removing each handler before adding it keeps a
        /// single subscription per handler even if a previous Reset was skipped.
        /// </summary>
        public void Load()
        {
            if(IsLoaded)
            {
                return;
            }
            transferMessageAggregator.AggregationAvailable -= this.HandleTransferMessageAggration;
            transferMessageAggregator.AggregationAvailable += this.HandleTransferMessageAggration;

            syncTransferQueue.SyncStatusChanged -= SyncTransferQueue_SyncStatusChanged;
            syncTransferQueue.SyncStatusChanged += SyncTransferQueue_SyncStatusChanged;

            IsLoaded = true;
        }

        private void CurrentApp_LoginFinished(object sender, bool e)
        {
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                Load();
            });
        }

        private void CurrentApp_LogoutFinished(object sender, EventArgs e)
        {
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                Reset();
            });
        }

        private void HandleTransferMessageAggration(object sender, TransferMessageAggregationEventArgs e)
        {
            HandleTransferStatusMessageBatch(e.Items);
        }
        /// <summary>
        /// Only SyncDownload messages change state. Queued adds to TotalItems, Complete adds to
        /// ItemsCompleted, and Removed or Failed subtract from TotalItems. Any other status changes
        /// no counter but still counts as an update.
        /// </summary>
        private void HandleTransferStatusMessageBatch(ImmutableArray<TransferStatusMessage> messageBatch)
        {
            var hasSyncStatusUpdate = false;
            foreach(var message in messageBatch)
            {
                if (message.TransferType != TransferType.SyncDownload)
                {
                    // SyncStatus notifications are only aggregated for SyncDownload transfers
                    continue;
                }

                hasSyncStatusUpdate = true;
                switch (message.TransferStatus)
                {
                    case TransferStatus.Queued:
                        TotalItems++;
                        break;
                    case TransferStatus.Complete:
                        ItemsCompleted++;
                        break;
                    case TransferStatus.Removed:
                    case TransferStatus.Failed:
                        TotalItems--;
                        break;
                }

                // When the counts meet, both reset to 0, so each burst of downloads is counted
                // from zero. For example, 3 Queued, 2 Complete and 1 Failed give total 2 and
                // completed 2, which resets both to 0.
                if (ItemsCompleted == TotalItems)
                {
                    ItemsCompleted = 0;
                    TotalItems = 0;
                }
            }

            if (hasSyncStatusUpdate)
            {
                // The lambda reads the counters when it runs on the UI thread, not when it is
                // queued, so it reflects any messages handled in between.
                DispatcherService.CheckBeginInvokeOnUI(() =>
                {
                    IsSyncing = (TotalItems - ItemsCompleted) > 0;
                });
            }
        }

        /// <summary>
        /// A false isSyncRunning is shown as paused; the flag is set through the dispatcher
        /// service.
        /// </summary>
        private void SyncTransferQueue_SyncStatusChanged(object sender, bool isSyncRunning)
        {
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                IsPaused = !isSyncRunning;
            });
        }
    }
}
