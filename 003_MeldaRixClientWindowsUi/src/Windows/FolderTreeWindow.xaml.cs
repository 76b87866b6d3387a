/*
 * Lets the user choose which folders are synced, wiring a folder tree, a disk usage panel and a
 * selection summary to their view models when the window loads. The selection view model keeps
 * temporary state: it is loaded on load, cleared on closing, and cleared and reloaded by the reset
 * button together with the tree. The window closes itself on cancel and when the selection view
 * model raises its saved event.
 */
using System.Windows;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class FolderTreeWindow
    {
        protected override AnalyticsPage Page => AnalyticsPage.SelectiveSync;
        protected override System.Windows.Controls.Grid BaseLayoutRoot => LayoutRoot;
        private readonly FolderTreeViewModel treeViewModel;
        private readonly DiskUsageViewModel diskUsageViewModel;
        private readonly SyncSelectionViewModel syncSelectionViewModel;

        public FolderTreeWindow(FolderTreeViewModel treeViewModel, DiskUsageViewModel diskUsageViewModel,
            SyncSelectionViewModel syncSelectionViewModel)
        {
            InitializeComponent();
            this.treeViewModel = treeViewModel;
            this.diskUsageViewModel = diskUsageViewModel;
            this.syncSelectionViewModel = syncSelectionViewModel;
            // The overlay message names the manage-sync action; its data context is set to the
            // selection view model on load.
            NetworkUnavailableOverlay.MessageText = string.Format(Ui.Resources.AppResources.Message_ConnectionUnavailableNoAction,
                Ui.Resources.AppResources.Action_ManageSync);
            Loaded += OnLoaded;

            Unloaded += OnUnloaded;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            syncSelectionViewModel.SyncSelectionSavedEvent -= SyncSelectionSaved;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            syncSelectionViewModel.ResetTempState();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Both loads start without being awaited, so the handler returns while the temp state
            // and the tree are still loading.
            syncSelectionViewModel.LoadTempStateAsync().Forget();
            FolderTreeControl.InitAsync(treeViewModel).Forget();

            DiskUsageControl.Init(diskUsageViewModel);
            SyncSelectionSummaryControl.Init(syncSelectionViewModel);
            ActionPanel.DataContext = syncSelectionViewModel;
            NetworkUnavailableOverlay.DataContext = syncSelectionViewModel;

            // Removing before adding keeps a single subscription if Loaded fires more than once,
            // so one save closes the window only once.
            syncSelectionViewModel.SyncSelectionSavedEvent -= SyncSelectionSaved;
            syncSelectionViewModel.SyncSelectionSavedEvent += SyncSelectionSaved;
        }

        private void SyncSelectionSaved(object sender, System.EventArgs e)
        {
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears both models before reloading, and awaits the temp state before the tree
            // loads, so the tree is rebuilt against the fresh selection.
            this.syncSelectionViewModel.ResetTempState();
            this.treeViewModel.Reset();
            await this.syncSelectionViewModel.LoadTempStateAsync();
            await this.treeViewModel.LoadAsync();
        }
    }
}
