/*
 * Shows a given warning message in a window bound to the shared settings view model, reports
 * itself to analytics as the beta features page, and closes when its button is clicked.
 */
using MeldaRix.Client.Core.Services.Analytics;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for BetaFeaturesWarningWindow.xaml
    /// </summary>
    public partial class BetaFeaturesWarningWindow
    {

        public BetaFeaturesWarningWindow(string message)
        {
            InitializeComponent();

            this.WarningMessage.Text = message;

            // The explicit cast throws if the settings service returns an object of another type,
            // whereas the ViewModel getter below would give null through as.
            this.DataContext = (Ui.ViewModels.SfWindowsSettingsViewModel)Ioc.ViewModelService.Settings;
            Name = nameof(BetaFeaturesWarningWindow);
        }

        private Ui.ViewModels.SfWindowsSettingsViewModel ViewModel
        {
            get => this.DataContext as Ui.ViewModels.SfWindowsSettingsViewModel;
            set => this.DataContext = value;
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }

        protected override System.Windows.Controls.Grid BaseLayoutRoot => RootLayout;

        protected override AnalyticsPage Page => AnalyticsPage.BetaFeatures;
    }
}
