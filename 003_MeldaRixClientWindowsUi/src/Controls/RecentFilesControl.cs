using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// The dashboard's list of recent files. The list is fetched again each time the control is
    /// loaded.
    /// </summary>
    public class RecentFilesControl : UserControl
    {
        public RecentFilesControl()
        {
            // Each entry is drawn by the app's template for a recent file and offers its actions as a
            // context menu.
            var list = new ListBox();
            list.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "DashboardItemContainerStyle");
            list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(RecentFilesViewModel.RecentFiles)));
            list.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(RecentFilesViewModel.SelectedItem)) { Mode = BindingMode.TwoWay });
            Content = list;

            Loaded += OnLoaded;
        }

        private RecentFilesViewModel ViewModel
        {
            get { return DataContext as RecentFilesViewModel; }
        }

        public void Init(RecentFilesViewModel recentFilesViewModel)
        {
            DataContext = recentFilesViewModel;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                await ViewModel.Load();
            }
        }
    }
}
