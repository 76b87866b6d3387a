/*
 * Hosts a conflict resolution view model as the window's data context and closes once that model
 * reports the conflict resolved. When the resolution produced a new folder or file name, it first
 * shows a confirmation message without a cancel button naming the item, with folder or file
 * wording chosen from the model's item type. Any close of the window resets the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution;
using FolderCreateConflictResolutionViewModel = MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution.FolderCreateConflictResolutionViewModel;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for ConflictResolutionWindow.xaml
    /// </summary>
    public partial class ConflictResolutionWindow
    {
        public ConflictResolutionWindow(ConflictResolutionViewModelBase viewModel) : base()
        {
            InitializeComponent();
            Name = nameof(ConflictResolutionWindow);
            ViewModel = viewModel;
            ViewModel.ConflictResolved += OnConflictResolved;
            // Reset runs on every close, including the one made by OnConflictResolved after a
            // resolution.
            Closing += (_, __) =>
                       {
                           viewModel.Reset();
                       };
        }

        protected ConflictResolutionViewModelBase ViewModel
        {
            get => this.DataContext as ConflictResolutionViewModelBase;
            set => this.DataContext = value;
        }

        protected override Grid BaseLayoutRoot => RootLayout;

        protected override AnalyticsPage Page => AnalyticsPage.ConflictResolution;

        private void OnConflictResolved(object sender, EventArgs e)
        {
            // The name stays null, and no message is shown, when the model is neither a
            // folder-create nor a rename model or its NameAfterResolution still holds the default
            // value.
            string itemName = null;
            if ((ViewModel is FolderCreateConflictResolutionViewModel folderViewModel) && (folderViewModel.NameAfterResolution != default))
            {
                itemName = folderViewModel.NameAfterResolution.ToString();
            }
            else if ((ViewModel is RenameConflictResolutionViewModel fileViewModel) && (fileViewModel.NameAfterResolution != default))
            {
                itemName = fileViewModel.NameAfterResolution.ToString();
            }

            // Marshals the message and the Close onto the UI thread, where window work has to run;
            // the name captured above is used inside.
            ViewModel.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                if (itemName != null)
                {
                    new MessageWindow(string.Format(ViewModel.ItemType == Cbfs.RemoteAction.ItemType.Folder
                            ? Ui.Resources.AppResources.Confirmation_FolderRenamed
                            : Ui.Resources.AppResources.Confirmation_FileRenamed, itemName))
                    { TitleText = Ui.Resources.AppResources.Title_ConflictResolved, HasCancelButton = false }.Show();
                }

                Close();
            });
        }
    }
}
