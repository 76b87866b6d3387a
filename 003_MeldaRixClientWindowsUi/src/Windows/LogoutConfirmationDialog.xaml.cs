/*
 * Asks the user to confirm logging out, using the injected view model as the window's DataContext.
 * On OK it records both the confirmation and the view model's clear-cache choice; on cancel it
 * resets both results to false.
 */
using System.Windows;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for LogoutConfirmationDialog.xaml
    /// </summary>
    public partial class LogoutConfirmationDialog : BaseWindow
    {
        public LogoutConfirmationDialog(LogoutConfirmationViewModel logoutConfirmationViewModel) : base()
        {
            // Assigned before InitializeComponent; OpenFilesControl is a named XAML element, so
            // its separate context can only be set after the markup is loaded.
            ViewModel = logoutConfirmationViewModel;
            InitializeComponent();
            OpenFilesControl.DataContext = Ioc.ServiceLocator.GetInstance<OpenFilesViewModel>();
        }

        protected override System.Windows.Controls.Grid BaseLayoutRoot => LayoutRoot;

        protected override AnalyticsPage Page => AnalyticsPage.None;

        public bool CanLogout { get; private set; }

        public bool ClearCache { get; private set; }

        /// <summary>
        /// Backed by DataContext rather than a field, so if DataContext is replaced with another
        /// type this returns null.
        /// </summary>
        public LogoutConfirmationViewModel ViewModel
        {
            get => DataContext as LogoutConfirmationViewModel;
            private set => DataContext = value;
        }

        private void OkButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            CanLogout = true;
            // The clear-cache choice is read from the view model only at the moment of confirming.
            ClearCache = ViewModel.ShouldClearCacheOnLogout;
            Close();
        }

        private void CancelButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            CanLogout = false;
            ClearCache = false;
            Close();
        }
    }
}
