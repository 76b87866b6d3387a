/*
 * Turns the shared sync status into one line of text for the dashboard. Load subscribes to the
 * status view model's PropertyChanged and raises StatusMessage at once. After that, any status
 * change raises StatusMessage again, and the getter recomputes it. Reset unsubscribes, so a hidden
 * bar stops reacting to changes.
 */
using System.ComponentModel;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// View model of the dashboard's status bar; it is loaded while the bar is shown, and then tells
    /// the state of sync: paused, how far a sync has come, or up to date.
    /// </summary>
    public class DashboardStatusViewModel : SFViewModelBase
    {
        /// <summary>
        /// Owned elsewhere and shared. This class only listens to it, and must detach in Reset so
        /// it does not stay subscribed.
        /// </summary>
        private readonly SyncStatusViewModel syncStatusViewModel;

        public DashboardStatusViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService,
            SyncStatusViewModel syncStatusViewModel)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.syncStatusViewModel = syncStatusViewModel;
        }

        public string StatusMessage
        {
            get
            {
                // Paused wins over syncing: a paused status shows the paused text even when
                // IsSyncing is true.
                if (syncStatusViewModel.IsPaused)
                {
                    return AppResources.DashboardStatus_SyncPaused;
                }

                // The format receives completed items first and total items second. With 3 of 10
                // done, holes {0} and {1} are filled with 3 and 10.
                return syncStatusViewModel.IsSyncing
                    ? string.Format(AppResources.DashboardStatus_Syncing, syncStatusViewModel.ItemsCompleted, syncStatusViewModel.TotalItems)
                    : AppResources.DashboardStatus_UpToDate;
            }
        }

        public void Load()
        {
            // Removing the handler before adding it keeps a repeated Load from subscribing twice,
            // which would raise every change twice.
            syncStatusViewModel.PropertyChanged -= SyncStatusViewModel_PropertyChanged;
            syncStatusViewModel.PropertyChanged += SyncStatusViewModel_PropertyChanged;
            // Raised right away so the view shows the current state without waiting for the next
            // change.
            RaisePropertyChanged(nameof(StatusMessage));
            IsLoaded = true;
        }

        public override void Reset()
        {
            base.Reset();
            syncStatusViewModel.PropertyChanged -= SyncStatusViewModel_PropertyChanged;
            IsLoaded = false;
        }

        /// <summary>
        /// Any property change, whatever its name, may alter the text, so the handler does not
        /// filter by property name.
        /// </summary>
        private void SyncStatusViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(StatusMessage));
        }
    }
}
