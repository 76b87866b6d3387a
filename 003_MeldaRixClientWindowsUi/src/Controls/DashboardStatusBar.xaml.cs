/*
 * Takes a status view model from the service locator as its DataContext, loads it whenever the
 * control enters the visual tree and resets it when the control leaves.
 */
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public partial class DashboardStatusBar : UserControl
    {
        public DashboardStatusBar()
        {
            InitializeComponent();
            // Load runs on each Loaded and Reset on each Unloaded, so removing the control and
            // adding it back reloads the same view model.
            Loaded += OnLoaded;
            Unloaded += OnUnLoaded;
            ViewModel = Ioc.ServiceLocator.GetInstance<DashboardStatusViewModel>();
        }

        private DashboardStatusViewModel ViewModel
        {
            get { return DataContext as DashboardStatusViewModel; }
            set { DataContext = value; }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ViewModel.Load();
        }

        private void OnUnLoaded(object sender, RoutedEventArgs e)
        {
            ViewModel.Reset();
        }
    }
}
