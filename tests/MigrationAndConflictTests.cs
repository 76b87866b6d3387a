/*
 * Runs xUnit tests over the migration flow (home view choice, pre-migration analysis, item
 * migration, result view and prompt timing) and over conflict resolution (view model factory and
 * notification texts). Each test sets state on the private fields, whose nested classes return or
 * record what the tests set, and builds the objects under test from them through
 * MigrationViewModel, Analyzer and AppService. The migration view model does its work off the test
 * thread, so those tests wait with timeouts on events or polled conditions before asserting.
 * Assertions then read back the shared settings, the reported actions and events, and the sync
 * root's Moved flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.AppLifecycle;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Configuration.Cache;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Cbfs.SyncMigration;
using MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui;
using MeldaRix.Client.Windows.Ui.Messages.SyncMigration;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.Conflicts;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution;
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;
using Xunit;
using ILogger = MeldaRix.Api.Client.Logging.ILogger;
using ItemType = MeldaRix.Client.Windows.Cbfs.RemoteAction.ItemType;

namespace BackEnd.Tests
{
    /// <summary>
    /// The move from the former sync app (the migration window's view models, the analysis and the
    /// prompt) and conflict resolution (the view model factory and the notification texts). The
    /// windows are WPF and do not load under Mono.
    /// </summary>
    [Collection("ServiceLocator")]
    public class MigrationAndConflictTests
    {
        /// <summary>
        /// The size assertions rely on this unit: the 512 MiB shortfall checked in the analysis
        /// test holds only if GB equals 1024 * 1024 * 1024 bytes.
        /// </summary>
        private static readonly long GB = Bytes.FromGB(1);

        /// <summary>
        /// xUnit creates a new class instance for each test, so every test starts with fresh
        /// fields; Reporting collects the actions and events the tests compare.
        /// </summary>
        private readonly Reporting reporting = new Reporting();
        private readonly Settings settings = new Settings();
        /// <summary>
        /// Shared by MigrationViewModel() and the tests, so a test can set InMigrationMode before
        /// building the view model and check Restarted afterwards.
        /// </summary>
        private readonly MigrationService migrationService = new MigrationService();
        private readonly Connection connection = new Connection();
        private readonly SyncRoot syncRoot = new SyncRoot();
        private readonly Disk disk = new Disk();
        private readonly ItemInfo itemInfo = new ItemInfo();
        private readonly Queue queue = new Queue();
        /// <summary>
        /// A private Messenger rather than a shared default one, so registrations made in one test
        /// cannot receive another test's messages.
        /// </summary>
        private readonly IMessenger messenger = new Messenger();

        [Fact]
        public void ChoosingMoveSavesTheChoiceAnalysesAndRestartsTheAppInMigrationMode()
        {
            var viewModel = MigrationViewModel();
            viewModel.StartMigration();
            viewModel.MigrationHomeViewModel.SelectMigrationMethodCommand.Execute(MigrationMethod.Move);

            // The command returns before the analysis ends; Wait blocks up to five seconds for
            // RestartAppInMigrationMode to set the event and returns false on timeout, failing the
            // assert.
            Assert.True(migrationService.Restarted.Wait(5000));
            Assert.Equal(MigrationMethod.Move, settings.Get<MigrationMethod>("MigrationMethod"));
            Assert.Equal(SyncMigrationState.PreMigrationAnalysisDone, settings.Get<SyncMigrationState>("MigrationState"));
            Assert.True(syncRoot.Moved);
            Assert.True(viewModel.PreMigrationAnalysisView);
            Assert.False(viewModel.MigrationInProgress);
            // The exact order is asserted: home view shown, then analysis started, then succeeded.
            Assert.Equal(new[] { "Migration_HomeView_Shown", "Move_Migration_Analysis_Started", "Move_Migration_Analysis_Succeeded" },
                reporting.Actions);
        }

        [Fact]
        public void InMigrationModeTheAnalysisResumesThenTheItemsMoveAndExitClosesTheWindow()
        {
            // Presets the saved choice and state as they stand after an analysis and restart, so
            // StartMigration resumes instead of showing the home view.
            settings["MigrationMethod"] = MigrationMethod.Copy;
            settings["MigrationState"] = SyncMigrationState.PreMigrationAnalysisDone;
            migrationService.InMigrationMode = true;
            // 100 GB free against the default zero bytes to migrate leaves the copy's space check
            // well satisfied.
            disk.FreeBytes = 100 * GB;
            var closed = 0;
            // Counts CloseMigrationWindowMessage deliveries so the Exit button's effect can be
            // checked.
            messenger.Register<CloseMigrationWindowMessage>(this, message => closed++, true);

            var viewModel = MigrationViewModel();
            viewModel.StartMigration();

            // Polls for up to five seconds until the view model reports completion and no
            // migration in progress.
            Assert.True(SpinWait.SpinUntil(() => viewModel.CompletionState && !viewModel.MigrationInProgress, 5000));
            Assert.Equal(SyncMigrationState.ItemMigrationDone, settings.Get<SyncMigrationState>("MigrationState"));
            // A resumed analysis neither moves the sync root again nor reports itself again.
            Assert.False(syncRoot.Moved);
            // No home view or analysis events appear, because the run resumed from the saved
            // analysis.
            Assert.Equal(new[] { "Copy_Migration_Started", "Copy_Migration_Succeeded" }, reporting.Actions);

            var result = viewModel.ResultViewModel;
            Assert.EndsWith("success-green-filled-50.png", result.Icon);
            Assert.False(result.HasSecondaryButton);
            result.PrimaryCommand.Execute();
            // Executing the primary command sends exactly one close message.
            Assert.Equal(1, closed);
        }

        [Fact]
        public void AFailedAnalysisShowsTheErrorAndTryAgainResumesFromTheSavedChoice()
        {
            // With no connection the analysis ends in NoInternet, which the result view shows as
            // an error with a second button.
            connection.Connected = false;
            var viewModel = MigrationViewModel();
            viewModel.StartMigration();
            viewModel.MigrationHomeViewModel.SelectMigrationMethodCommand.Execute(MigrationMethod.Copy);

            Assert.True(SpinWait.SpinUntil(() => viewModel.CompletionState && !viewModel.MigrationInProgress, 5000));
            Assert.Equal("Copy_Migration_Analysis_Failed", reporting.Actions.Last());
            Assert.Equal("NoInternet", reporting.Events.Last().Label);
            var result = viewModel.ResultViewModel;
            Assert.EndsWith("error-triangle-filled-50.png", result.Icon);
            Assert.True(result.HasSecondaryButton);

            // Try again: the choice was saved, so the analysis runs again at once, here short of
            // disk space for a copy.
            connection.Connected = true;
            // Worked case: 20 GB to copy needs 20 + 2 GB free, and 21 GB falls 1 GB short, so the
            // retried analysis fails again.
            itemInfo.Bytes = 20 * GB;
            disk.FreeBytes = 21 * GB;
            result.PrimaryCommand.Execute();

            // The view model puts a new result view model in place when the retried analysis ends,
            // so waiting for a different instance waits for that run.
            Assert.True(SpinWait.SpinUntil(() => viewModel.ResultViewModel != result, 5000));
            Assert.Equal("LowDiskSpaceError", reporting.Events.Last().Label);
            Assert.True(viewModel.ResultViewModel.HasSecondaryButton);
            // Neither analysis succeeded, so the app was not restarted.
            Assert.False(migrationService.Restarted.IsSet);
        }

        [Fact]
        public async Task TheAnalysisChecksConnectionQueueSyncRootAndDiskSpaceInTurn()
        {
            // The analyzer reads the shared fields on each call, so changing them between calls
            // changes what the next analysis sees.
            var analyzer = Analyzer();
            itemInfo.Count = 3;
            itemInfo.Bytes = 20 * GB;

            // Copy needs the bytes plus a tenth of them (at least 1 GB, at most 5 GB) free.
            disk.FreeBytes = 21 * GB;
            var copy = await analyzer.AnalyzeAsync(MigrationMethod.Copy, CancellationToken.None);
            Assert.Equal(PreMigrationAnalysisResult.LowDiskSpaceError, copy.PreMigrationAnalysisResult);
            // Trace: 20 GB plus a tenth (2 GB, inside the 1 to 5 GB bounds) is 22 GB; with 21 GB
            // free, 1 GB more is needed.
            Assert.Equal(1 * GB, copy.MoreDiskBytesNeeded);
            itemInfo.Bytes = 2 * GB;
            disk.FreeBytes = 2 * GB + 512 * 1024 * 1024;
            // Trace: a tenth of 2 GB is raised to the 1 GB floor, so 3 GB are needed; 2.5 GB free
            // leaves 512 MiB short.
            Assert.Equal(512 * 1024 * 1024, (await analyzer.AnalyzeAsync(MigrationMethod.Copy, CancellationToken.None)).MoreDiskBytesNeeded);
            disk.FreeBytes = 3 * GB;
            copy = await analyzer.AnalyzeAsync(MigrationMethod.Copy, CancellationToken.None);
            Assert.Equal(PreMigrationAnalysisResult.NoError, copy.PreMigrationAnalysisResult);
            Assert.Equal(3, copy.ItemsToMigrateCount);
            Assert.Equal(2 * GB, copy.ItemsToMigrateSizeBytes);
            // A copy never tries to move the sync root.
            Assert.False(syncRoot.Moved);

            // Move keeps no copy, so the disk is not asked; it needs the sync root moved.
            disk.FreeBytes = 0;
            // With 0 bytes free a move still passes, which shows the disk is not checked for it.
            Assert.Equal(PreMigrationAnalysisResult.NoError, (await analyzer.AnalyzeAsync(MigrationMethod.Move, CancellationToken.None)).PreMigrationAnalysisResult);
            Assert.True(syncRoot.Moved);
            syncRoot.CanMove = false;
            // TryMoveSyncRoot returning false turns the move analysis into FailedToMoveSyncRoot.
            Assert.Equal(PreMigrationAnalysisResult.FailedToMoveSyncRoot, (await analyzer.AnalyzeAsync(MigrationMethod.Move, CancellationToken.None)).PreMigrationAnalysisResult);

            queue.State = QueueState.HasRunnableActions;
            // Free space is still 0 here, yet PendingActions is returned rather than
            // LowDiskSpaceError, so the queue is checked before the disk.
            Assert.Equal(PreMigrationAnalysisResult.PendingActions, (await analyzer.AnalyzeAsync(MigrationMethod.Copy, CancellationToken.None)).PreMigrationAnalysisResult);
            connection.Connected = false;
            // The queue still has runnable actions, yet NoInternet wins, so the connection is
            // checked before the queue.
            Assert.Equal(PreMigrationAnalysisResult.NoInternet, (await analyzer.AnalyzeAsync(MigrationMethod.Copy, CancellationToken.None)).PreMigrationAnalysisResult);

            connection.Connected = true;
            queue.State = QueueState.None;
            // A token created already cancelled yields Canceled with nothing counted, instead of
            // an exception.
            var cancelled = await analyzer.AnalyzeAsync(MigrationMethod.Copy, new CancellationToken(true));
            Assert.Equal(PreMigrationAnalysisResult.Canceled, cancelled.PreMigrationAnalysisResult);
            Assert.Equal(0, cancelled.ItemsToMigrateCount);
            // NotSet is not a method the analyzer accepts and raises ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => analyzer.AnalyzeAsync(MigrationMethod.NotSet, CancellationToken.None));
        }

        [Fact]
        public void MigrationIsOfferedWhenDueUntilDismissedOrDone()
        {
            // Eligible is the starting result, so the prompt is due until the test changes it.
            var eligibility = new Eligibility { Result = EligibilityResult.Eligible };
            var appConfig = new AppConfig();
            var migrationSettings = new SyncMigrationSettings(settings, appConfig, new Log());
            // The null argument is passed as is; these calls do not need it.
            var service = new SyncMigrationService(eligibility, messenger, new MeldaRix.Client.Sync.Services.SyncMigrationItemService(), migrationSettings, null,
                new SyncMigrationAnalyticsService(reporting, new Log()), new Log());

            Assert.True(service.CanPromptUserToMigrate());

            // Dismissing puts the prompt off by the configured days, 7 when none are configured.
            appConfig.PromptFrequencyDays = 0;
            service.DismissMigrationPrompt();
            // The range allows 0.01 day (14.4 minutes) for time passing between the dismissal and
            // this check.
            Assert.InRange((migrationSettings.GetNextPromptTimeUtc() - DateTime.UtcNow).TotalDays, 6.99, 7);
            Assert.False(service.CanPromptUserToMigrate());
            // A next-prompt time a minute in the past makes the prompt due again.
            settings["NextPromptTimeUtc"] = DateTime.UtcNow.AddMinutes(-1);
            Assert.True(service.CanPromptUserToMigrate());

            eligibility.Result = EligibilityResult.NotInstalled;
            // An ineligible result stops the prompt even though the prompt time has passed.
            Assert.False(service.CanPromptUserToMigrate());
            eligibility.Result = EligibilityResult.Eligible;
            migrationSettings.SetSyncMigrationState(SyncMigrationState.ItemMigrationDone);
            // Once items are migrated the prompt is not offered again, even when eligible.
            Assert.False(service.CanPromptUserToMigrate());
        }

        [Fact]
        public async Task ConflictFactoryBuildsTheViewModelOfTheActionAndARenameReportsTheNewName()
        {
            // The last argument is null; the factory calls in this test run without it.
            var factory = new ConflictResolutionViewModelFactory(AppService(), messenger, new Dispatcher(), new ConflictResolutionService(),
                new ConflictDetectionService(), new RunningFiles(), new Log(), null);
            var path = new InternalPath(@"\Docs\Plan.docx");

            Assert.IsType<UploadConflictResolutionViewModel>(factory.GetViewModel(new UploadFile(new LocalId(1u), path)));
            var rename = factory.GetViewModel(new RenameItem(new LocalId(2u), new InternalPath(@"\Docs\Old"), new InternalPath(@"\Docs\New"), ItemType.Folder));
            Assert.IsType<RenameConflictResolutionViewModel>(rename);
            // The rename view model keeps the item type given by the action.
            Assert.Equal(ItemType.Folder, rename.ItemType);
            // An action type the factory does not handle raises ArgumentException.
            Assert.Throws<ArgumentException>(() => factory.GetViewModel(new OtherAction()));

            var folder = (FolderCreateConflictResolutionViewModel)factory.GetViewModel(new CreateFolder(new LocalId(3u), new InternalPath(@"\Docs\Minutes")));
            var resolved = 0;
            folder.ConflictResolved += (sender, args) => resolved++;
            // The rename command must raise ConflictResolved once, set the resulting name and
            // report one analytics event.
            await folder.RenameCommand.ExecuteAsync();

            Assert.Equal(1, resolved);
            Assert.Equal("Minutes", folder.NameAfterResolution.ToString());
            // Single() fails unless exactly one event was reported.
            var sent = reporting.Events.Single();
            Assert.Equal(EventCategory.ConflictResolution, sent.Category);
            // The label names the kind of action whose conflict was resolved.
            Assert.Equal("CreateFolder", sent.Label);
        }

        [Fact]
        public void ConflictNotificationsNameTheItemAndTellFilesFromFolders()
        {
            var decider = new ConflictMessageDecider(new ConflictDetectionService());
            var renamedFile = new RenameItem(new LocalId(1u), new InternalPath(@"\a.txt"), new InternalPath(@"\b.txt"), ItemType.File);
            var renamedFolder = new RenameItem(new LocalId(2u), new InternalPath(@"\Ay"), new InternalPath(@"\Bee"), ItemType.Folder);
            var upload = new UploadFile(new LocalId(3u), new InternalPath(@"\Docs\Plan.docx"));

            // File and folder renames get different titles.
            Assert.NotEqual(decider.GetTitle(renamedFile), decider.GetTitle(renamedFolder));
            // A rename's message names the new item name from the rename's destination path.
            Assert.Contains("b.txt", decider.GetMessage(renamedFile));
            Assert.Contains("Bee", decider.GetMessage(renamedFolder));
            Assert.Contains("Plan.docx", decider.GetMessage(upload));
            Assert.Contains("Minutes", decider.GetMessage(new CreateFolder(new LocalId(4u), new InternalPath(@"\Minutes"))));
            // Both the title and the message raise ArgumentException for an action type the
            // decider does not handle.
            Assert.Throws<ArgumentException>(() => decider.GetTitle(new OtherAction()));
            Assert.Throws<ArgumentException>(() => decider.GetMessage(new OtherAction()));
        }

        /// <summary>
        /// Built as the migration window builds it, with the analysis, settings and analytics of
        /// the app over stand-ins of the machine; only the service that restarts the app is a probe.
        /// </summary>
        private SyncMigrationViewModel MigrationViewModel()
        {
            var log = new Log();
            // Each call creates new dispatchers and settings wrappers but reuses the fields, so
            // state a test set earlier is what the view model sees.
            return new SyncMigrationViewModel(null, messenger, new Dispatcher(), null,
                new ResultViewModelFactory(null, messenger, new Dispatcher(), null), migrationService, Analyzer(),
                new SyncItemsMigrator(), new SyncMigrationSettings(settings, new AppConfig(), log), new SyncUninstaller(),
                new SyncMigrationAnalyticsService(reporting, log), syncRoot, log);
        }

        private PreMigrationAnalyzer Analyzer()
        {
            // A new analyzer each call, built over the shared connection, queue, item info, disk
            // and sync root fields.
            return new PreMigrationAnalyzer(connection, queue, itemInfo, new AncestorBuilder(), new SyncRootFolderFetcher(), disk,
                new Cache(), new SyncApp(), syncRoot, new Log());
        }

        private IAppService AppService()
        {
            // Reporting goes to the test's Reporting through the Lazy, so events sent by conflict
            // view models can be read back.
            return new MeldaRix.Client.Services.AppService(null, null, null, new Lazy<IReportingService>(() => reporting), new Lazy<ILogger>(() => new Log()));
        }

        /// <summary>
        /// An action type that neither the factory nor the decider handles, used to reach their
        /// ArgumentException paths.
        /// </summary>
        private class OtherAction : RemoteActionBase
        {
            public OtherAction()
                : base(new LocalId(9u), new InternalPath(@"\x"))
            {
            }

            public override ItemType GetItemType() => ItemType.File;
        }

        private class MigrationService : ISyncMigrationService
        {
            /// <summary>
            /// Set once RestartAppInMigrationMode runs; tests wait on it or read IsSet.
            /// </summary>
            public ManualResetEventSlim Restarted { get; } = new ManualResetEventSlim();

            public bool InMigrationMode { get; set; }

            public void RestartAppInMigrationMode() => Restarted.Set();

            public bool IsAppRunningInMigrationMode() => InMigrationMode;

            public void Start() { }
            public void Stop() { }
            public bool CanMigrate() => true;
            public bool CanPromptUserToMigrate() => true;
            public void DismissMigrationPrompt() { }
            public void StartMigration() { }
            /// <summary>
            /// The remaining members return fixed values and do nothing.
            /// </summary>
            public SyncMigrationState GetSyncMigrationState() => SyncMigrationState.NotSet;
        }

        private class AppConfig : IAppConfigSettingsProvider
        {
            public int? PromptFrequencyDays { get; set; }

            /// <summary>
            /// Only the prompt frequency key is answered, and only once a value is set; every other
            /// key, or an unset value, returns the default.
            /// </summary>
            public T GetValueOrDefault<T>(string key, T defaultValue) =>
                key == "SyncMigrationPromptFrequencyDays" && PromptFrequencyDays.HasValue ? (T)(object)PromptFrequencyDays.Value : defaultValue;

            public bool ContainsKey<T>(string key) => false;

            public bool TryGetValue<T>(string key, out T value)
            {
                value = default(T);
                return false;
            }
        }

        private class Eligibility : IEligibilityValidatorService
        {
            public EligibilityResult Result { get; set; }

            /// <summary>
            /// The version bounds are ignored; the result is whatever the test set.
            /// </summary>
            public EligibilityResult CheckMigrationEligibility(Version minimumVersion, Version maximumVersion) => Result;
        }

        private class Connection : IConnectionService
        {
            /// <summary>
            /// True by default so analyses pass the connection check unless a test clears it.
            /// </summary>
            public bool Connected { get; set; } = true;

            public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

            public ConnectionCapability ConnectionCapabilities => default(ConnectionCapability);

            public bool IsConnected() => Connected;

            public void Start() { }
            public void EvaluateConnectionState() { }
            /// <summary>
            /// Every connection type follows the same Connected flag.
            /// </summary>
            public bool IsConnectionTypeAvailable(ConnectionType type) => Connected;
        }

        private class Queue : IRemoteActionQueue
        {
            /// <summary>
            /// None by default; HasRunnableActions makes the analysis report PendingActions.
            /// </summary>
            public QueueState State { get; set; } = QueueState.None;

            public event EventHandler<QueueState> StateChanged;

            public event EventHandler<int> ActionCountChanged;
        }

        private class ItemInfo : ISyncItemInfoProvider
        {
            public long Count { get; set; }

            public long Bytes { get; set; }

            public long FilesToMigrateCount { get; private set; }

            public long FilesToMigrateSizeBytes { get; private set; }

            /// <summary>
            /// Copies Count and Bytes into the reported values, so the values set before an
            /// analysis are what it sees; the token and freshAnalysis are ignored and true is
            /// returned.
            /// </summary>
            public bool Initialize(CancellationToken cancellationToken, bool freshAnalysis)
            {
                FilesToMigrateCount = Count;
                FilesToMigrateSizeBytes = Bytes;
                return true;
            }
        }

        private class Disk : IFileSystemHelper
        {
            /// <summary>
            /// Half of long.MaxValue by default so the space check passes unless a test lowers it;
            /// a positive long converts to ulong unchanged.
            /// </summary>
            public long FreeBytes { get; set; } = long.MaxValue / 2;

            public bool TryGetDiskSpace(string path, out ulong freeBytes, out ulong totalBytes)
            {
                freeBytes = (ulong)FreeBytes;
                totalBytes = (ulong)FreeBytes;
                // Reports success only for the cache path, so the analysis must ask about that
                // path for its space check to see these numbers; both outputs are filled either
                // way.
                return path == Cache.Path;
            }
        }

        private class Cache : IContentCachePathProvider
        {
            /// <summary>
            /// The same constant is matched by Disk.TryGetDiskSpace, so the two classes agree on
            /// the path.
            /// </summary>
            public const string Path = @"C:\cache";

            public string CachePath => Path;
        }

        private class SyncApp : ISyncAppExitHelper
        {
            /// <summary>
            /// Completes at once with true for any wait time or token.
            /// </summary>
            public Task<bool> Close(int waitSeconds, CancellationToken cancellationToken) => Task.FromResult(true);
        }

        private class SyncRoot : ISyncRootManager
        {
            public bool CanMove { get; set; } = true;

            public bool Moved { get; private set; }

            public string GetSyncRoot() => @"C:\Sync";

            /// <summary>
            /// Moved is overwritten on each call, so after a refused move it reads false again; it
            /// tells only whether the last call succeeded.
            /// </summary>
            public bool TryMoveSyncRoot()
            {
                Moved = CanMove;
                return CanMove;
            }
        }
    }
}
