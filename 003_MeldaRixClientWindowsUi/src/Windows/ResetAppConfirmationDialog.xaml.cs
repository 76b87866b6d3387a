/*
 * Confirms an app reset and exposes the decision as ResetApp. The view model comes from the
 * service locator, and its Load and Unload calls are tied to the window's Loaded and Unloaded
 * events rather than to construction.
 */
using System.Windows;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for ResetAppConfirmationDialog.xaml
    /// </summary>
    public partial class ResetAppConfirmationDialog : BaseWindow
    {
        public ResetAppConfirmationDialog() : base()
        {
            InitializeComponent();
            // Runs after InitializeComponent, so DataContext is set once the XAML exists.
            InitializeViewModel();

            OpenFilesControl.DataContext = Ioc.ServiceLocator.GetInstance<OpenFilesViewModel>();
        }

        protected override System.Windows.Controls.Grid BaseLayoutRoot => LayoutRoot;

        protected override AnalyticsPage Page => AnalyticsPage.None;

        public bool ResetApp { get; private set; }

        public ResetAppConfirmationViewModel ViewModel
        {
            get => DataContext as ResetAppConfirmationViewModel;
            private set => DataContext = value;
        }

        private void InitializeViewModel()
        {
            ViewModel = Ioc.ServiceLocator.GetInstance<ResetAppConfirmationViewModel>();

            // These handlers fire on every load and unload, so the view model's lifetime follows
            // the window being in the visual tree.
            Loaded += (_, __) => ViewModel.Load();
            Unloaded += (_, __) => ViewModel.Unload();
        }

        private void OkButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            ResetApp = true;
            Close();
        }

        private void CancelButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            ResetApp = false;
            Close();
        }
    }
}
