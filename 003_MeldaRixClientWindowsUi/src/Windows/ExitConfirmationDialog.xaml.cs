/*
 * Asks the user to confirm exiting, shows the shared open-files view model in an embedded control,
 * and reports the answer through CanExit once the window has closed.
 */
using System.Windows;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for ExitConfirmationDialog.xaml
    /// </summary>
    public partial class ExitConfirmationDialog : BaseWindow
    {
        public ExitConfirmationDialog() : base()
        {
            InitializeComponent();
            OpenFilesControl.DataContext = Ioc.ServiceLocator.GetInstance<OpenFilesViewModel>();
        }

        protected override System.Windows.Controls.Grid BaseLayoutRoot => LayoutRoot;

        protected override AnalyticsPage Page => AnalyticsPage.None;

        /// <summary>
        /// Only the OK button sets this, so cancelling or closing the window any other way leaves
        /// it false and reads as a refusal.
        /// </summary>
        public bool CanExit { get; private set; }

        private void OkButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            CanExit = true;
            Close();
        }

        private void CancelButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }
    }
}
