/*
 * Builds DashboardViewModel and TransfersViewModel on real services and drives them through this
 * file's own classes for the connection, the login and migration eligibility. xUnit creates a new
 * instance for each test, so every test gets a new signed-in UserConnectionService from the
 * constructor. The connection test changes that service's state through the Connection and Login
 * fields, and the dashboard sees it through the AppService it is handed. The upload test runs a
 * TransferQueue with one worker that can only upload, sending to the in-memory server, and reads
 * the result back through the transfers list and a CompletedTransferViewModel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth;
using MeldaRix.Client.Windows.Cbfs.Enums;
using MeldaRix.Client.Windows.Cbfs.Local.Items;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Worker;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Windows.Ui.ViewModels;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The dashboard: the transfers tab's list from the transfer queue, and the view model behind
    /// the sync transfer banner and the offline overlay. The controls are WPF and do not load under
    /// Mono.
    /// </summary>
    public class DashboardTests
    {
        private readonly Connection connection = new Connection();
        private readonly Login login = new Login();
        private readonly UserConnectionService userConnection;

        public DashboardTests()
        {
            userConnection = new UserConnectionService(connection, login, new Log(), TaskScheduler.Default);
            userConnection.Initialize();
            // Login keeps no signed-in state and only raises CreateSessionFinished(true) to the
            // handlers attached at that moment. So it is called after Initialize, and every test
            // starts signed in and connected.
            login.SignIn();
        }

        // The transfers tab lists what the transfer queue sends: the upload is listed once, queued,
        // in progress and then complete, and its completed entry shows where it lands on the drive.
        [Fact]
        public async Task AnUploadThroughTheQueueIsListedInProgressThenAsACompletedTransfer()
        {
            var messenger = new Messenger();
            var transfers = new TransfersViewModel(messenger, new Dispatcher());
            var listed = new List<TransferStatus>();
            // Each collection change is recorded by the status of the item it brings in, so listed
            // reads as the sequence of states the tab showed.
            transfers.Transfers.CollectionChanged += (sender, e) => listed.Add(((TransferViewModel)e.NewItems[0]).TransferStatus);

            // The server keeps what it receives in memory, and its ItemRecords are checked below
            // for the uploaded item.
            var server = new InternalMeldaRixClient("https://acme.example/sf/v3", null);
            var store = new LocalItemStore();
            // The target folder exists only in this local store, as Docs under the root. The
            // queue's item factory is given this store, and the completed entry's path ends in
            // Docs.
            store.Put(new FileSystemFolder { Id = "fo-docs", FileName = "Docs", ParentPath = InternalPath.Root });
            // The Transferer is given no downloader, so this single worker can carry out uploads
            // only.
            var workers = new[] { new TransferWorker(new Transferer(null, new FileUploader(server))) };
            var queue = new TransferQueue(new TransferQueueItemFactory(store), new WorkerPool<TransferQueueItemTask, TransferStatus>(new Log(), "[TQ]", workers, null),
                messenger, userConnection, new TransferConfig(5, 8L * 1024 * 1024), new Log());
            // A unique temp folder holds the source file and later serves as the mounted drive's
            // root; the finally block deletes it.
            var folder = Path.Combine(Path.GetTempPath(), "DashboardTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                File.WriteAllText(Path.Combine(folder, "report.txt"), "figures");

                // Awaiting the enqueue yields the final status, so the assertions below see the
                // transfer already finished.
                Assert.Equal(TransferStatus.Complete, await queue.EnqueueExternalUpload(new MountPointPath(Path.Combine(folder, "report.txt")), server.EntityUri("Items", "fo-docs")));

                Assert.Equal(new List<TransferStatus> { TransferStatus.Queued, TransferStatus.InProgress, TransferStatus.Complete }, listed);
                var finished = Assert.Single(transfers.Transfers);
                // The temp folder is passed as the mounted drive. The expected path is therefore
                // that folder joined with Docs, the target's place in the store, and the file
                // name.
                var completed = new CompletedTransferViewModel(null, messenger, new Dispatcher(), null, new MountPointService(new MountedDrive(folder)), new Log(), null, finished);
                Assert.Equal("report.txt", completed.Item.Name);
                // The completed entry's item id is among the server's records, which ties the
                // listed transfer to what the server stored.
                Assert.True(server.ItemRecords.ContainsKey(completed.Item.Id));
                Assert.Equal(TransferType.ExternalUpload, completed.TransferType);
                Assert.Equal(new MountPointPath(Path.Combine(folder, "Docs", "report.txt")), completed.Path);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        // The banner's close runs the dashboard's dismissal: the banner hides and the migration
        // prompt is put off, so it does not come back at the next opening.
        [Fact]
        public void DismissingTheSyncTransferBannerPutsTheMigrationPromptOff()
        {
            var reporting = new Reporting();
            var analytics = new SyncMigrationAnalyticsService(reporting, new Log());
            var migration = new SyncMigrationService(new Eligible(), new Messenger(), new MeldaRix.Client.Sync.Services.SyncMigrationItemService(),
                new SyncMigrationSettings(new Settings(), new AppConfigSettingsProvider(), new Log()), null, analytics, new Log());
            var dashboard = Dashboard(migration, analytics);
            // Checked first, so the later false can come only from the dismissal.
            Assert.True(migration.CanPromptUserToMigrate());

            dashboard.DismissTransferSyncPopupCommand.Execute(null);

            Assert.False(dashboard.ShowSyncTransferPopup);
            Assert.False(migration.CanPromptUserToMigrate());
            // Exactly one analytics action is reported, the dismiss option's, and nothing else.
            Assert.Equal(new[] { MigrationAnalyticsEvents.GetDashboardDismissOptionClicked().Action }, reporting.Actions);
        }

        // The offline overlay shows while the signed-in user is not connected: the dashboard
        // follows the user's connection as it changes.
        [Fact]
        public void TheDashboardFollowsTheSignedInUsersConnection()
        {
            var dashboard = Dashboard(null, null);
            // True from the start, because the constructor signed in and Connection starts
            // connected.
            Assert.True(dashboard.IsUserConnected);

            connection.Change(false);
            // The dashboard's flag may follow a change only after Change returns. So each check
            // polls for up to five seconds and fails if the flag never flips.
            Assert.True(SpinWait.SpinUntil(() => !dashboard.IsUserConnected, 5000));
            connection.Change(true);
            Assert.True(SpinWait.SpinUntil(() => dashboard.IsUserConnected, 5000));
            // The connection is still up here, yet signing out alone turns the flag off, so the
            // dashboard depends on both the sign-in and the connection.
            login.SignOut();
            Assert.True(SpinWait.SpinUntil(() => !dashboard.IsUserConnected, 5000));
        }

        private DashboardViewModel Dashboard(ISyncMigrationService migration, ISyncMigrationAnalyticsService analytics)
        {
            // AppService gets the test's signed-in user connection lazily, and its other arguments
            // are null.
            var appService = new AppService(null, null, new Lazy<IUserConnectionService>(() => userConnection), null, null);
            // Most arguments are null, which these three tests get by with; a test that drives
            // other dashboard features may need them supplied.
            return new DashboardViewModel(appService, new AppProbe(), new Messenger(), new Dispatcher(), null, null, null, null, null, null, null, null, null, null,
                null, migration, analytics, new Log());
        }

        private class Connection : IConnectionService
        {
            private bool connected = true;

            public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

            public ConnectionCapability ConnectionCapabilities => default(ConnectionCapability);

            public void Change(bool isConnected)
            {
                // The field is set before the event is raised, so a handler that calls IsConnected
                // sees the new value.
                connected = isConnected;
                ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs { IsConnected = isConnected });
            }

            public bool IsConnected() => connected;
            public void Start() { }
            public void EvaluateConnectionState() { }
            /// <summary>
            /// Reports no capabilities and answers the connected flag for any connection type.
            /// </summary>
            public bool IsConnectionTypeAvailable(ConnectionType type) => connected;
        }

        private class Login : ILoginService
        {
            public event EventHandler LogInNewUserStarted;
            public event EventHandler<CreateSessionFinishedEventArgs> CreateSessionFinished;
            public event EventHandler<bool> DeleteSessionFinished;

            /// <summary>
            /// A session changes only through SignIn and SignOut raising these events;
            /// CreateSession and DeleteSession do nothing and return at once.
            /// </summary>
            public void SignIn() => CreateSessionFinished?.Invoke(this, new CreateSessionFinishedEventArgs(true));
            public void SignOut() => DeleteSessionFinished?.Invoke(this, false);
            public Task<bool> CreateSession(bool silent) => Task.FromResult(false);
            public Task DeleteSession(LogoutReason logoutReason) => Task.CompletedTask;
        }

        private class Eligible : IEligibilityValidatorService
        {
            /// <summary>
            /// Eligible whatever the version bounds are, so the migration service can prompt from
            /// the start.
            /// </summary>
            public EligibilityResult CheckMigrationEligibility(Version minimumVersion, Version maximumVersion) => EligibilityResult.Eligible;
        }
    }
}
