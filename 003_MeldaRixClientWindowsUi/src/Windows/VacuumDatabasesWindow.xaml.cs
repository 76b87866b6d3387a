/*
 * Runs a database vacuum through its view model when the model says one is needed: silently in the
 * background, or, when the user started it, inside this window followed by a space-freed
 * notification. One cancellation source is shared by the view model calls, the cancel button and
 * the closing handler. The window refuses to close until the model reports the vacuum done, and a
 * close attempt before then requests cancellation instead.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Messages;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class VacuumDatabasesWindow
    {
        protected override System.Windows.Controls.Grid BaseLayoutRoot => LayoutRoot;
        protected override AnalyticsPage Page => AnalyticsPage.VacuumDatabase;

        private readonly VacuumDatabasesViewModel vacuumDatabasesViewModel;
        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// A vacuum that frees less than this one-kilobyte threshold from Bytes.FromKB sends no
        /// notification.
        /// </summary>
        private readonly long MinBytesFreedForNotification = Bytes.FromKB(1);

        public VacuumDatabasesWindow(VacuumDatabasesViewModel vacuumDatabasesViewModel)
        {
            Name = nameof(VacuumDatabasesWindow);
            InitializeComponent();
            DataContext = this.vacuumDatabasesViewModel = vacuumDatabasesViewModel;

            Closing += VacuumDatabasesDialog_Closing;
            cancellationTokenSource = new CancellationTokenSource();
        }

        public async Task VacuumDbIfNeededAsync(bool userInitiated)
        {
            if (!await vacuumDatabasesViewModel.ShouldVacuum(cancellationTokenSource.Token))
            {
                return;
            }

            // Checked after the await, so a cancel made while ShouldVacuum was running stops
            // before the window is shown.
            if (cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            if (userInitiated)
            {
                Ioc.ServiceLocator.GetInstance<Api.Client.Logging.ILogger>().Info("[VacuumDatabasesWindow] User initiated database vacuum");
                Show();
                var spaceSaved = await vacuumDatabasesViewModel.VacuumDatabases(cancellationTokenSource.Token);
                // This Close goes through the closing handler, which keeps the window open unless
                // VacuumDone is now true.
                Close();

                if (spaceSaved >= MinBytesFreedForNotification)
                {
                    Ioc.Messenger.Send(new SpaceFreedNotificationMessage { BytesFreed = spaceSaved });
                }
            }
            else
            {
                // On the background path there is no window, no log entry and no notification, and
                // the freed size is discarded.
                await vacuumDatabasesViewModel.VacuumDatabases(cancellationTokenSource.Token);
            }
        }

        private void VacuumDatabasesDialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // While the vacuum runs, the close is refused and the first attempt turns into a
            // cancellation request; the IsCancellationRequested check keeps later attempts from
            // calling Cancel again.
            e.Cancel = !vacuumDatabasesViewModel.VacuumDone;
            if (!vacuumDatabasesViewModel.VacuumDone && !cancellationTokenSource.IsCancellationRequested) 
            {
                cancellationTokenSource.Cancel();
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Only requests cancellation; the window stays open until the view model reports
            // VacuumDone and a later close is accepted.
            cancellationTokenSource.Cancel();
        }
    }
}
