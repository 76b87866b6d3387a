/*
 * Exercises settings persistence, sync-selection saving, database vacuuming, update installation
 * and canary choice, crash reporting after an unmarked exit, online and offline error reporting,
 * log bundling and per-user database setup. The services under test are built directly, with small
 * probe classes in place of their installer, connection, crash-record and event-log dependencies.
 * The shared fields collect what those services log and report. xUnit builds a new class instance
 * for each test, so every test starts with empty collectors. Settings files get a fresh random
 * name from NewFile, and the other tests create and delete their own temp folders, SQLite files
 * and current-user registry values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Windows.Cbfs.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Cbfs.Database;
using MeldaRix.Client.Windows.Cbfs.Database.Vacuum;
using MeldaRix.Client.Windows.Cbfs.Diff.RemoteItems;
using MeldaRix.Client.Windows.Cbfs.Exceptions;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Local.Items;
using MeldaRix.Client.Windows.Cbfs.Refresh;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Cbfs.SyncMigration.Database;
using MeldaRix.Client.Windows.Cbfs.Transfer.Database;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.AppCrash;
using MeldaRix.Client.Windows.Ui.Services.Config;
using MeldaRix.Client.Windows.Ui.Services.Logging;
using MeldaRix.Client.Windows.Ui.Settings;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;
using MeldaRix.Client.Windows.NetSparkle;
using Microsoft.Win32;
using Mindscape.Raygun4Net.Messages;
using SQLite;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Settings, manage sync, vacuum, updates, the last run's crash, the log bundle and the user's
    /// databases. Their windows are WPF and do not load under Mono.
    /// </summary>
    public class SettingsAndReportingTests
    {
        /// <summary>
        /// Collects what the services log; tests read its Errors list to see failures that were
        /// logged but not reported.
        /// </summary>
        private readonly Log log = new Log();
        /// <summary>
        /// Collects reported actions, events and exceptions (each with its fatal flag and data), so
        /// tests can assert exactly what reached reporting.
        /// </summary>
        private readonly Reporting reporting = new Reporting();
        /// <summary>
        /// The real System.IO.Abstractions file system, so every service here reads and writes the
        /// actual disk.
        /// </summary>
        private readonly FileSystem fileSystem = new FileSystem();

        [Fact]
        public void SettingsAreKeptForTheNextRunAndAResetOrAnUnreadableFileLeavesNone()
        {
            // A fresh name keeps this test's settings file apart from every other test's.
            var file = NewFile();
            var settings = Settings(file);
            // The values cover a bool property, a string, an enum and a DateTime, and each is read
            // back below through the typed TryGetValue.
            settings.BetaFeaturesEnabledByUser = true;
            settings.Add("MountPoint", @"M:\");
            settings.Add("MigrationMethod", MigrationMethod.Copy);
            settings.Add("NextPromptTimeUtc", new DateTime(2030, 1, 2));
            // Read before Save and compared after the reload, so the analytics id must be kept in
            // the file rather than made anew by each provider.
            var analyticsId = settings.AnalyticsId;
            settings.Save();

            // A second provider on the same file name sees only what Save wrote, as a next run of
            // the app would.
            var next = Settings(file);
            Assert.True(next.BetaFeaturesEnabledByUser);
            Assert.True(next.TryGetValue("MountPoint", out string mountPoint));
            Assert.Equal(@"M:\", mountPoint);
            Assert.True(next.TryGetValue("MigrationMethod", out MigrationMethod method));
            Assert.Equal(MigrationMethod.Copy, method);
            Assert.True(next.TryGetValue("NextPromptTimeUtc", out DateTime nextPrompt));
            Assert.Equal(new DateTime(2030, 1, 2), nextPrompt);
            Assert.Equal(analyticsId, next.AnalyticsId);

            // After a reset, a provider built on the same file has no keys at all.
            next.ResetSettings();
            Assert.Empty(Settings(file).Keys);

            // Plain text in place of the settings file must load as an empty provider rather than
            // throw.
            System.IO.File.WriteAllText(Path.Combine(next.RoamingStorageRootDirectoryPath, file), "not settings");
            Assert.Empty(Settings(file).Keys);

            // A file altered to hold a type that no setting keeps is not loaded.
            using (var stream = System.IO.File.Create(Path.Combine(next.RoamingStorageRootDirectoryPath, file)))
            {
                // BinaryFormatter writes a real serialized dictionary whose only value is an
                // ArrayList, so the file parses but holds a type the loader rejects.
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(
                    stream, new Dictionary<string, object> { ["MountPoint"] = new System.Collections.ArrayList { @"M:\" } });
            }

            Assert.Empty(Settings(file).Keys);
        }

        [Fact]
        public async Task FoldersChosenInManageSyncAreSavedAsSyncRootsWithTheirSize()
        {
            // An in-memory server whose ItemRecords dictionary, keyed by item id, answers the
            // folder refresher.
            var server = new InternalMeldaRixClient("https://acme.example/sf/v3", null);
            // A three-level tree: top holds Docs (500 bytes), and Docs holds Plans (200 bytes).
            // Each Parent names its folder by Id only.
            foreach (var folder in new[]
            {
                new Folder { Id = "top" },
                new Folder { Id = "docs", Name = "Docs", FileSizeBytes = 500, Parent = new Folder { Id = "top" } },
                new Folder { Id = "plans", Name = "Plans", FileSizeBytes = 200, Parent = new Folder { Id = "docs" } }
            })
            {
                server.ItemRecords[folder.Id] = folder;
            }

            var store = new LocalItemStore();
            // The item service reads through the local store, which the refresher fills from the
            // server records above.
            var itemService = new ItemService(store, new FolderRefresher(store, server, new RemoteItemService(server)));
            var syncService = new SyncService();
            var identity = new IdentityService();
            var appService = new AppService(new Lazy<IMeldaRixClient>(() => server), null, null, new Lazy<IReportingService>(() => reporting), new Lazy<ILogger>(() => log));
            // The selection view model and the tree factory share one item service, sync service
            // and identity, so choices made on tree nodes land in this selection.
            var selection = new SyncSelectionViewModel(appService, new Messenger(), new Dispatcher(), itemService, syncService, identity, new PathHelper());
            var factory = new FolderTreeViewModelFactory(appService, new Messenger(), new Dispatcher(), itemService, selection, null, new ModelConverter(), log, identity, new ForcedOfflineSyncDecider());
            // Counts SyncSelectionSavedEvent so the test can check the save raises it exactly
            // once.
            var saved = 0;
            selection.SyncSelectionSavedEvent += (_, __) => saved++;

            // As the settings window opens the tree (its root folder) and the window loads it.
            var root = factory.GetViewModel(new FileSystemFolder { LocalId = new LocalId(0u), ParentPath = InternalPath.Root }, false);
            // The temporary selection state is loaded before the tree, so the checkbox changes
            // below are recorded against it.
            await selection.LoadTempStateAsync();
            await root.LoadAsync();
            // Single() also asserts that the root has exactly one child.
            var docs = root.Children.Single();
            // Docs is selected before its children load, so Plans comes up already selected and
            // must be cleared explicitly.
            docs.IsSelected = true;
            await docs.LoadAsync();
            var plans = docs.Children.Single();
            Assert.True(plans.IsSelected);
            plans.IsSelected = false;

            // 300 is Docs's 500 bytes less the 200 bytes of the deselected Plans.
            Assert.Equal(300, selection.TempSyncSelectionSize);
            // Checkbox changes stay temporary; nothing reaches the sync service until SaveCommand
            // runs.
            Assert.Empty(syncService.SyncRoots);
            await selection.SaveCommand.ExecuteAsync();

            // Docs is saved as a synced root, and its deselected child Plans as a cloud-only root.
            // Paths are compared as segments joined with '/'.
            Assert.Equal(new[] { ("Docs", SyncReason.Sync), ("Docs/Plans", SyncReason.Cloud) },
                syncService.SyncRoots.Select(r => (string.Join("/", r.Path.Segments), r.SyncReason)));
            Assert.Equal(1, saved);
            Assert.Contains("save_syncselection", reporting.Actions);
        }

        [Fact]
        public async Task TheVacuumCompactsTheDatabasesWithFreePagesAndAFailedRunEndsWithNothingFreed()
        {
            // A unique temp folder, so the vacuum service finds only this test's database.
            var dbFolder = Path.Combine(Path.GetTempPath(), "db-" + Guid.NewGuid().ToString("N"));
            // The database sits one folder below the root, in a per-user folder, and the test
            // expects the service to find it there.
            var items = Path.Combine(dbFolder, "u1", "localitems.db");
            Directory.CreateDirectory(Path.GetDirectoryName(items));
            AddFreePages(items);
            // The size before compaction, against which the freed byte count is checked.
            var size = new FileInfo(items).Length;
            var viewModel = VacuumViewModel(new DbVacuumService(new DbFolder { DbFolderPath = dbFolder }));

            // Free pages left by AddFreePages make the database worth vacuuming.
            Assert.True(await viewModel.ShouldVacuum(CancellationToken.None));
            var freed = await viewModel.VacuumDatabases(CancellationToken.None);
            // Freed space must be positive and no more than the file's original size.
            Assert.InRange(freed, 1, size);
            // The reported figure is exactly how much the file shrank on disk.
            Assert.Equal(size - new FileInfo(items).Length, freed);
            Assert.Equal(freed, viewModel.SpaceFreed);
            Assert.True(viewModel.VacuumDone);
            Assert.Equal(100, viewModel.ProgressPercentage);
            // Once the free pages are reclaimed, a second check finds nothing to do.
            Assert.False(await viewModel.ShouldVacuum(CancellationToken.None));

            // A database gone before its turn fails the run; a file that is no database fails the lookup.
            AddFreePages(items);
            // The check passes first, so the deletion below fails the vacuum itself rather than
            // the lookup.
            Assert.True(await viewModel.ShouldVacuum(CancellationToken.None));
            System.IO.File.Delete(items);
            Assert.Equal(0, await viewModel.VacuumDatabases(CancellationToken.None));
            // VacuumDone is set even after a failure, with SpaceFreed at 0.
            Assert.True(viewModel.VacuumDone);
            Assert.Equal(0, viewModel.SpaceFreed);
            // 4096 bytes of 'x' are no SQLite database; the check must answer false instead of
            // throwing.
            System.IO.File.WriteAllText(items, new string('x', 4096));
            Assert.False(await viewModel.ShouldVacuum(CancellationToken.None));
            Directory.Delete(dbFolder, true);
        }

        [Fact]
        public void AnInstallTheServiceFailsIsReportedAndTheNextStartReportsTheUpgradeFailedOnce()
        {
            var file = NewFile();
            // The probe records the canary it is given, reports 40 percent progress, then always
            // throws AppUpdateInstallException.
            var installer = new InstallerProbe();
            var messenger = new Messenger();
            var closed = 0;
            // Counts close messages, to prove a failed install still closes the update window
            // once.
            messenger.Register<CloseUpdateAvailableWindowMessage>(this, _ => closed++);

            UpdateService(Settings(file), installer, messenger).InstallUpdate();

            // Only the start of the upgrade is reported; the installer's exception is reported
            // separately.
            Assert.Equal(new[] { "upgrade_start" }, reporting.Actions);
            Assert.IsType<AppUpdateInstallException>(reporting.Exceptions.Single().exception);
            Assert.Equal(1, closed);

            // Two later starts on the same settings file add only one upgrade_finish, so the
            // outcome is reported once, as a failure.
            UpdateService(Settings(file), installer, messenger);
            UpdateService(Settings(file), installer, messenger);
            Assert.Equal(new[] { "upgrade_start", "upgrade_finish" }, reporting.Actions);
            Assert.Equal("failure", reporting.Events.Last().Label);

            // A start on a newer version than the one the install left reports it a success.
            var settings = Settings(file);
            // A PreviousVersion is stored and saved so that the next service built on this file
            // reads it at construction.
            settings.Add("PreviousVersion", "0.0.0.1");
            settings.Save();
            UpdateService(Settings(file), installer, messenger);
            Assert.Equal("success", reporting.Events.Last().Label);
        }

        [Fact]
        public void TheUpdateCanaryIsTheHighestVersionKnownUnlessTheRegistrySetsOne()
        {
            var file = NewFile();
            var settings = Settings(file);
            // The canary saved in settings is the fallback when the registry value is empty;
            // CanaryAfterInstall writes an empty string for null.
            settings.Add("AutoUpdateCanaryVersion", new Version(99, 0));
            settings.Save();
            Assert.Equal(new Version(99, 0), CanaryAfterInstall(file, null));

            // The registry's version wins even when lower; one that does not parse is ignored.
            Assert.Equal(new Version(0, 5), CanaryAfterInstall(file, "0.5"));
            // An unparsable registry value falls back to the saved 99.0.
            Assert.Equal(new Version(99, 0), CanaryAfterInstall(file, "not a version"));
            // Each of the three installs hits the probe's exception, and every report carries that
            // type.
            Assert.All(reporting.Exceptions, e => Assert.IsType<AppUpdateInstallException>(e.exception));
        }

        [Fact]
        public void TheOfferedUpdatesUnsignedInstallerIsRefusedReportedAndClosesTheDialog()
        {
            var folder = Path.Combine(Path.GetTempPath(), "AppCast-" + Guid.NewGuid().ToString("N"));
            // Downloads go to this separate installers folder, which the test checks is empty at
            // the end.
            var installers = Directory.CreateDirectory(Path.Combine(folder, "installers")).FullName;
            var installer = Path.Combine(folder, "VelvaNo-200.0.msi");
            // The installer's content carries no valid signature, so the DSA check must refuse it.
            System.IO.File.WriteAllText(installer, "unsigned");
            var appCast = Path.Combine(folder, "updates.xml");
            // Three app-cast items, all pointing at the same installer. Against the 250.0 canary
            // ceiling set below, 300.0 is above it, so 200.0 is the update offered.
            System.IO.File.WriteAllText(appCast, "<rss xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel>"
                + string.Concat(new[] { "0.1", "200.0", "300.0" }.Select(v => $"<item><enclosure url=\"{new Uri(installer).AbsoluteUri}\" sparkle:version=\"{v}\" /></item>"))
                + "</channel></rss>");
            var messenger = new Messenger();
            // The close message may arrive on another thread, so the test waits on an event with a
            // ten-second limit.
            var closed = new ManualResetEventSlim();
            messenger.Register<CloseUpdateAvailableWindowMessage>(this, _ => closed.Set());
            // With ShouldRequestServiceForUpdate off, the probe is not asked to install; the
            // single reported exception must come from the signature check instead.
            var service = UpdateService(Settings(NewFile()), new InstallerProbe { ShouldRequestServiceForUpdate = false }, messenger);

            // The updater as UpdateService.InitNetSparkle sets it up (its installer log path needs
            // Windows), with the registry's app cast and canary ceiling and the signature check on,
            // handed to the service with the item its update-available handler keeps (that handler
            // shows a WPF dialog).
            var updater = new NetSparkle(new NetSparkleConfiguration(new Uri(appCast).AbsoluteUri)
            {
                CanaryMaxVersion = new Version(250, 0),
                RequireDsaSignatureCheck = true,
                DsaPublicKeyPath = "MeldaRix.Client.Windows.Ui.Resources.NetSparkle_DSA.pub",
                InstallerDirectory = installers
            });
            // TrySetResult keeps the first offered item and ignores any later events.
            var offered = new TaskCompletionSource<NetSparkleAppCastItem>();
            updater.UpdateAvailableEvent += (_, e) => offered.TrySetResult(e.UpdateItem);
            // The one-hour interval keeps the loop from checking again before StopLoop.
            updater.StartLoop(true, TimeSpan.FromHours(1));
            Assert.True(offered.Task.Wait(TimeSpan.FromSeconds(10)));
            updater.StopLoop();
            Assert.Equal("200.0", offered.Task.Result.Version);
            // Sets the private fields by reflection, as the update-available handler would. If a
            // field name does not match, GetField returns null and SetValue throws.
            typeof(UpdateService).GetField("netSparkle", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, updater);
            typeof(UpdateService).GetField("appCastItem", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, offered.Task.Result);

            service.InstallUpdate();

            // A refused install still sends the close message.
            Assert.True(closed.Wait(TimeSpan.FromSeconds(10)));
            // The refusal is reported as AppUpdateException wrapping the CryptographicException
            // from the signature check.
            var refused = Assert.IsType<AppUpdateException>(reporting.Exceptions.Single().exception);
            Assert.IsType<CryptographicException>(refused.InnerException);
            // The refused download is not left in the installers folder.
            Assert.Empty(Directory.GetFiles(installers));
            updater.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public async Task ARunThatEndedUnmarkedIsReportedWithTheAppsEventLogErrorsSinceTheLastCheck()
        {
            // After a normal run, a run starts (nothing to report) and ends unmarked.
            DateTime? lastCheck = DateTime.UtcNow.AddHours(-1);
            // An in-memory crash record: the previous run exited normally, and the event log was
            // last read an hour ago.
            var record = new CrashRecord { ExitType = AppExitType.Normal, CheckTime = lastCheck };
            var errors = new CrashErrorsProbe();
            Assert.Equal(AppExitType.Normal, new AppCrashHandler(record, reporting, errors, log).GetLastAppExitType());
            // A second handler on the same record plays the next start.
            var handler = new AppCrashHandler(record, reporting, errors, log);

            // The next start sees the crash nobody saw (App reports it), and the run starts as one.
            Assert.Equal(AppExitType.NotSet, handler.GetLastAppExitType());
            Assert.Equal(AppExitType.UnobservedCrash, record.ExitType);

            // Returns true once the crash has been reported.
            Assert.True(await handler.ReportUnhandledAppCrashAsync("unobservedCrash-3f2a9c"));

            var report = reporting.Exceptions.Single();
            Assert.IsType<UnhandledAppCrashException>(report.exception);
            Assert.True(report.isFatal);
            Assert.Equal("unobservedCrash-3f2a9c", report.data["Id"]);
            // The event-log error's Details text is attached to the report under
            // EventViewerDetails.
            Assert.Equal("Faulting application name: VelvaNo.exe", report.data["EventViewerDetails"]);
            // The event log is read from the stored check time onward.
            Assert.Equal(lastCheck, errors.Since);
            // A successful report moves the check time to now; the record stores it in UTC.
            Assert.InRange(record.CheckTime.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);

            // A failed read reports nothing and keeps the time, so the next start reads it again.
            errors.Fails = true;
            // Kept so the test can show that a failed read leaves the stored time unchanged.
            lastCheck = record.CheckTime;
            Assert.False(await handler.ReportUnhandledAppCrashAsync("unobservedCrash-9b0e11"));
            Assert.Single(reporting.Exceptions);
            Assert.Equal(lastCheck, record.CheckTime);
        }

        [Fact]
        public void ErrorsGoToTheCrashReportServerOnlineAndWaitOnDiskForTheConnectionOffline()
        {
            // The reporter the start registers when the sentry-reporting flag is off.
            var settings = Settings(NewFile());
            // The connection probe starts online; the test flips Connected to move the reporter
            // between live and stored sending.
            var connection = new Connection { Connected = true };
            // Messages sent while offline wait in this store until the connection comes back.
            var raygun = new RaygunReportingService(connection, settings, new ErrorReportingOptions(), new OfflineErrorLogStore<RaygunMessage>(log, fileSystem, settings, "RaygunIO"));
            var sent = raygun.RaygunClient.Sent;
            // Empties the sent queue, so the checks below see only messages this test sends.
            while (sent.TryDequeue(out _))
            {
            }

            raygun.SetMetadata("Tenant", "acme");
            // A second value for the same metadata key is ignored; the first value, acme, is kept.
            raygun.SetMetadata("Tenant", "ignored");
            // false marks the report non-fatal, and its per-call data sits alongside the metadata
            // in UserCustomData.
            raygun.Send(new InvalidOperationException("online"), false, new Dictionary<string, string> { ["Path"] = "a.txt" });
            Assert.True(sent.TryDequeue(out var live));
            Assert.Equal(new[] { "NonFatal", "Live" }, live.Details.Tags);
            Assert.Equal("acme", live.Details.UserCustomData["Tenant"]);
            Assert.Equal("a.txt", live.Details.UserCustomData["Path"]);

            connection.Connected = false;
            raygun.Send(new IOException("offline"), true);
            // While offline, nothing is sent; the message goes to the offline store.
            Assert.Empty(sent);

            connection.Connected = true;
            // Raising ConnectionChanged with Connected true sends the stored message, tagged Fatal
            // and Queued.
            connection.Changed();
            Assert.True(sent.TryDequeue(out var queued));
            Assert.Equal(new[] { "Fatal", "Queued" }, queued.Details.Tags);
            Assert.Equal("IOException: offline", queued.Details.Error.Message);
            // Exactly one stored message is sent.
            Assert.Empty(sent);
        }

        [Fact]
        public async Task TheLogsAreSentAsOneZipOfEveryFileInTheLogFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "Logs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Gives the compression service this temp folder as its log folder.
            var logSettings = new LogSettingsProbe(folder);
            System.IO.File.WriteAllText(Path.Combine(folder, "VelvaNo.log"), "today");
            // An earlier archive sits beside the live log, and both must end up in the bundle.
            System.IO.File.WriteAllText(Path.Combine(folder, "VelvaNo_101500_20240301.zip"), "earlier");
            var compression = new CompressionService(fileSystem, logSettings, log, new GpoService());

            // ISO-8859-1 turns each byte into one character, so the binary zip reads without
            // decoding errors and its entry names appear as text.
            using (var bundle = new StreamReader(await compression.GetCompressedLogs(), System.Text.Encoding.GetEncoding("ISO-8859-1")))
            {
                // A zip names its entries in plain text.
                var zip = bundle.ReadToEnd();
                Assert.Contains("VelvaNo.log", zip);
                Assert.Contains("VelvaNo_101500_20240301.zip", zip);
            }

            // Removing the bundle leaves the log folder with exactly its two original files.
            compression.DeleteCompressedFile();
            Assert.Equal(new[] { "VelvaNo.log", "VelvaNo_101500_20240301.zip" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));

            // Built while the folder exists, then asked for logs after the folder is gone.
            var gone = new CompressionService(fileSystem, logSettings, log, new GpoService());
            Directory.Delete(folder, true);
            // The missing folder surfaces as a plain Exception whose inner exception carries the
            // message.
            var missing = await Assert.ThrowsAsync<Exception>(() => gone.GetCompressedLogs());
            Assert.Equal("No Logs directory found while attempting to send logs", missing.InnerException.Message);
        }

        [Fact]
        public async Task EachUserDatabaseIsMadeInTheUsersFolderAFileThatIsNoDatabaseAnewAndAllDeletedWithIt()
        {
            var settings = Settings(NewFile());
            // An exceptions.db left in the roaming root must be removed when the manager's user
            // databases are read.
            var leftOver = Path.Combine(settings.RoamingStorageRootDirectoryPath, "exceptions.db");
            System.IO.File.WriteAllText(leftOver, "from an earlier version");
            // The user folder path is random and not yet created.
            var manager = DatabaseManager(settings, out var userFolder);
            var databases = manager.UserDatabases;
            Assert.False(System.IO.File.Exists(leftOver));
            Directory.CreateDirectory(userFolder);
            // A junk exceptions.db in the user folder must be replaced by a new, empty database.
            System.IO.File.WriteAllText(Path.Combine(userFolder, "exceptions.db"), new string('x', 4096));

            // The user's database guid is the folder name, so every database opens in that folder.
            await manager.InitializeUserDatabases(new GlobalDbUser { Id = "u1", UserDBGuid = Path.GetFileName(userFolder) });

            // The junk file does not stop any database from initializing.
            Assert.All(databases, db => Assert.True(db.IsInitialized));
            Assert.Equal(0, await databases.OfType<ExceptionDatabase>().Single().GetCount());
            // The exception database's own failure is logged, not reported.
            Assert.Contains("exceptions.db", log.Errors.Single());
            Assert.Empty(reporting.Exceptions);

            // Deleting closes every database and removes the user folder with its files.
            await manager.DeleteDatabases();
            Assert.All(databases, db => Assert.False(db.IsInitialized));
            Assert.False(Directory.Exists(userFolder));
        }

        /// <summary>
        /// Every provider shares the test's file system and log; the logger is handed over lazily.
        /// </summary>
        private SettingsProvider Settings(string file)
        {
            return new SettingsProvider(file, fileSystem, new Lazy<ILogger>(() => log));
        }

        /// <summary>
        /// A 32-digit hex name with a .cfg extension.
        /// </summary>
        private static string NewFile()
        {
            return Guid.NewGuid().ToString("N") + ".cfg";
        }

        private VacuumDatabasesViewModel VacuumViewModel(IDbVacuumService vacuum)
        {
            // No server client is needed for vacuuming; reporting and logging go to the test
            // collectors.
            var appService = new AppService(null, null, null, new Lazy<IReportingService>(() => reporting), new Lazy<ILogger>(() => log));
            return new VacuumDatabasesViewModel(appService, new Messenger(), new Dispatcher(), vacuum, new IdentityService());
        }

        /// <summary>
        /// The registry wrapper reads the real current-user registry, and new Connection() starts
        /// offline because Connected defaults to false.
        /// </summary>
        private UpdateService UpdateService(ISettingsProvider settings, IAppUpdateRequestService installer, IMessenger messenger)
        {
            var appConfig = new AppConfig(null, null, null, null, "VelvaNo", null, false);
            return new UpdateService(null, settings, new Connection(), log, reporting, messenger, null, null,
                new UpdateServiceRegistryWrapper(new RegistryHelper(), appConfig), null, null, installer, null);
        }

        /// <summary>
        /// Fills a table with 100 random 4000-byte blobs (about 400,000 bytes), then drops it. The
        /// freed pages stay in the file for a vacuum to reclaim.
        /// </summary>
        private static void AddFreePages(string path)
        {
            using (var db = new SQLiteConnection(path))
            {
                db.Execute("CREATE TABLE filler AS WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 100) SELECT randomblob(4000) AS data FROM n");
                db.Execute("DROP TABLE filler");
            }
        }

        /// <summary>
        /// Writes the registry canary, runs one install that fails in the probe, removes the value
        /// again and returns the canary the installer was given.
        /// </summary>
        private Version CanaryAfterInstall(string file, string registryCanary)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Obrotro\VelvaNo"))
            {
                key.SetValue("MaxCanaryVersion", registryCanary ?? string.Empty);
                var installer = new InstallerProbe();
                UpdateService(Settings(file), installer, new Messenger()).InstallUpdate();
                key.DeleteValue("MaxCanaryVersion");
                return installer.Canary;
            }
        }

        /// <summary>
        /// Builds the manager with each of its databases on the shared file system, and derives the
        /// database folder from the settings through the cache root.
        /// </summary>
        private SFWindowsDatabaseManager DatabaseManager(ISettingsProvider settings, out string userFolder)
        {
            var dbPathProvider = new DbPathProvider(new CacheRootPathProvider(new GpoService(), settings, log));
            userFolder = Path.Combine(dbPathProvider.DbFolderPath, Guid.NewGuid().ToString("N"));
            var fs = fileSystem;
            return new SFWindowsDatabaseManager(new LocalItemDatabase(fs), new PendingActionDatabase(fs), new DirectoryEntryDatabase(fs),
                new DbRemoteItemStore(fs), new ExceptionDatabase(fs), new PendingUploadStateDatabase(fs), new NonDisposableContentDatabase(fs),
                new ConflictedFilesDatabase(fs), new CapabilityDatabase(fs), new DeltaTokenDatabase(fs), settings, log, reporting, dbPathProvider,
                new SyncMigrationDatabase(fs));
        }

        /// <summary>
        /// Points the vacuum service at a fixed folder.
        /// </summary>
        private class DbFolder : IDbPathProvider
        {
            public string DbFolderPath { get; set; }
        }

        /// <summary>
        /// An installer that records the canary it receives, reports 40 percent progress, then
        /// always fails.
        /// </summary>
        private class InstallerProbe : IAppUpdateRequestService
        {
            public Version Canary { get; private set; }

            /// <summary>
            /// On by default, so InstallUpdate hands the install to RequestUpdate.
            /// </summary>
            public bool ShouldRequestServiceForUpdate { get; set; } = true;

            public Task RequestUpdate(Version canaryVersion, Action<int> progress)
            {
                Canary = canaryVersion;
                progress(40);
                throw new AppUpdateInstallException("The installer service failed", new IOException("disk full"));
            }
        }

        /// <summary>
        /// A connection whose state the test sets; Changed raises ConnectionChanged with the
        /// current state, and every connection type follows the same flag.
        /// </summary>
        private class Connection : IConnectionService
        {
            public bool Connected;
            public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;
            public ConnectionCapability ConnectionCapabilities => default;
            public bool IsConnected() => Connected;
            public void Changed() => ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs { IsConnected = Connected });
            public void Start() { }
            public void EvaluateConnectionState() { }
            public bool IsConnectionTypeAvailable(ConnectionType type) => Connected;
        }

        /// <summary>
        /// An in-memory crash record: an unset field reads as absent.
        /// </summary>
        private class CrashRecord : IAppCrashRegistryHelper
        {
            public AppExitType? ExitType;
            public DateTime? CheckTime;

            public bool TryGetLastAppExitValue(out AppExitType appExitType)
            {
                // When nothing is stored, the out value is UnobservedCrash but the method returns
                // false.
                appExitType = ExitType ?? AppExitType.UnobservedCrash;
                return ExitType.HasValue;
            }

            public bool TryGetLastEventViewerCheckTime(out DateTime time)
            {
                time = CheckTime ?? default;
                return CheckTime.HasValue;
            }

            public void SetLastAppExitValue(AppExitType appExitType) => ExitType = appExitType;
            public void SetLastEventViewerCheckTime(DateTime time) => CheckTime = time.ToUniversalTime();
        }

        /// <summary>
        /// Records the time it was asked to read from, then either throws or returns a single
        /// faulting-application error.
        /// </summary>
        private class CrashErrorsProbe : IEventViewerCfWinErrorProvider
        {
            public bool Fails;
            public DateTime Since;

            public IReadOnlyCollection<CfWinEventViewerError> GetErrors(DateTime lastReadTimeUtc)
            {
                Since = lastReadTimeUtc;
                return Fails
                    ? throw new InvalidOperationException("The event log is not readable")
                    : new[] { new CfWinEventViewerError { Details = "Faulting application name: VelvaNo.exe" } };
            }
        }
    }
}
