/*
 * Asks whether to start a sync migration and exposes the answer as StartMigration. Only the OK
 * button sets it to true; cancel or any other close leaves it false.
 */
using System.Windows;
using MeldaRix.Client.Core.Services.Analytics;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for SyncMigrationConfirmation.xaml
    /// </summary>
    public partial class SyncMigrationConfirmation : BaseWindow
    {
        public SyncMigrationConfirmation() : base()
        {
            InitializeComponent();
        }

        protected override System.Windows.Controls.Grid BaseLayoutRoot => LayoutRoot;

        protected override AnalyticsPage Page => AnalyticsPage.None;

        public bool StartMigration { get; private set; }

        private void OkButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            StartMigration = true;
            Close();
        }

        private void CancelButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Cancel just closes and relies on StartMigration keeping its default of false.
            Close();
        }
    }
}
