/*
 * Tests the tray notifications and the dashboard view models by wiring the real listeners, the
 * aggregator and the view models to an in-process messenger, with small probe classes that
 * implement the service interfaces and let each test raise their events by hand. Every tray
 * message sent on the messenger is captured into a blocking collection, so a test can wait for a
 * balloon that the aggregator delivers from its own timing. A short 200 ms take that returns false
 * is how a test shows that nothing more was shown. Messages are sent before the aggregator is
 * started, and the aggregator is stopped in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Enums;
using MeldaRix.Client.Windows.Cbfs.Messages;
using MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.IPC.Addin.Sender;
using MeldaRix.Client.Windows.Ui.IPC.Addin.Manager;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.Conflicts;
using MeldaRix.Client.Windows.Ui.ViewModels;
using Xunit;
using File = MeldaRix.Api.Client.Models.File;

namespace BackEnd.Tests
{
    /// <summary>
    /// The tray's notifications and the dashboard's view models: the listeners and the aggregator
    /// built as the container builds them, and the rules of the view models that need no WPF type.
    /// The aggregator reads the shared service locator, hence the collection.
    /// </summary>
    [Collection("ServiceLocator")]
    public class ShellTests
    {
        /// <summary>
        /// Upper bound for NextBalloon. It only limits how long a failing test waits, because a
        /// passing test returns as soon as the balloon arrives.
        /// </summary>
        private static readonly TimeSpan BalloonWait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// A thread-safe queue, because the messenger handler may run on the aggregator's thread
        /// rather than the test's. As an instance field it starts empty for each test, since xUnit
        /// creates a new class instance per test.
        /// </summary>
        private readonly BlockingCollection<ShowSystemTrayMessage> balloons = new BlockingCollection<ShowSystemTrayMessage>();

        // Notifications of transfers: the session's aggregator gathers finished uploads into one
        // message, which the global listener shows as one balloon with the count.
        [Fact]
        public void FinishedUploadsBecomeOneBalloonOnceTheAggregatorRuns()
        {
            // Registers the balloon capture before the aggregator exists, so no message it
            // produces can be missed.
            var messenger = StartListeners(out var aggregator, out _);

            messenger.Send(Upload("a.txt", TransferStatus.Complete));
            messenger.Send(Upload("b.txt", TransferStatus.Complete));
            System.Threading.Thread.Sleep(20);
            // Both uploads are already pending when the aggregator starts, so its first pass sees
            // them together and the test expects a single balloon for both.
            aggregator.Start();
            try
            {
                var balloon = NextBalloon();
                Assert.Equal(Res("Notification_UploadComplete_Title"), balloon.Title);
                // The count 2 comes from the two uploads sent above and is formatted into the
                // multiple-uploads text.
                Assert.Equal(string.Format(Res("Notification_MultipleUploadsComplete"), 2), balloon.Message);
                // A second balloon, such as one per file, would make this take succeed and fail
                // the test.
                Assert.False(balloons.TryTake(out _, TimeSpan.FromMilliseconds(200)));
            }
            finally
            {
                aggregator.Stop();
            }
        }

        // Failures wait out the default quiet time; the arguments of the last event win, so a move
        // whose item went to the recovery folder says so.
        [Fact]
        public void MoveFailuresAreCountedAndTellOfTheRecoveryFolder()
        {
            var messenger = StartListeners(out var aggregator, out _);

            // The first event says false and the second says true, so the message can only show
            // the recovery text if the last event's arguments are the ones used.
            messenger.Send(new MoveFailedNotificationMessage { MovedToRecoveryFolder = false });
            messenger.Send(new MoveFailedNotificationMessage { MovedToRecoveryFolder = true });
            aggregator.Start();
            try
            {
                var balloon = NextBalloon();
                // The title carries the count of both failures, while the message comes from the
                // last event alone.
                Assert.Equal(string.Format(Res("Notification_MultipleMovesFailed"), 2), balloon.Title);
                Assert.Equal(Res("Notification_MoveFailedRecoveryMessage"), balloon.Message);
            }
            finally
            {
                aggregator.Stop();
            }
        }

        // Notifications of shares, check-in and check-out, and quota, from the listener the start
        // registers.
        [Fact]
        public void GlobalListenerShowsSharesCheckInOutAndQuotaInTheTray()
        {
            var messenger = StartListeners(out _, out var quota);
            var file = new File { Name = "plan.docx" };

            // Two items with the flag true; the expected message is the plain share text, with no
            // item names formatted into it.
            messenger.Send(new SendItemsCompleteMessage(new Item[] { file, new File { Name = "b.txt" } }, true));
            Assert.Equal(Res("Notification_ShareItems_Message"), NextBalloon().Message);

            // The type argument decides which registrations the messenger reaches, so this is
            // routed to handlers registered for IOperationMessage rather than for the concrete
            // class.
            messenger.Send<IOperationMessage>(new CheckOutCompleteMessage(file));
            // The file's name is formatted into the check-out text; the next check-in expects the
            // same name.
            Assert.Equal(string.Format(Res("Notification_CheckOut_Message"), "plan.docx"), NextBalloon().Message);
            messenger.Send<IOperationMessage>(new CheckInCompleteMessage(file));
            Assert.Equal(string.Format(Res("Notification_CheckIn_Message"), "plan.docx"), NextBalloon().Message);

            // Only the change into over-quota is told.
            quota.UserIsOverQuota = true;
            // Setting the property is enough to produce the balloon; no message is sent on the
            // messenger here.
            Assert.Equal(Res("Message_UserOverQuota"), NextBalloon().Title);
            quota.UserIsOverQuota = false;
            // The change back under quota must produce no balloon within 200 ms.
            Assert.False(balloons.TryTake(out _, TimeSpan.FromMilliseconds(200)));
        }

        // Notifications of remote changes: renames and deletes are told in the tray, a new remote
        // version also goes to the Office add-in with its two choices, a remote check-out is not told.
        [Fact]
        public void RemoteChangesAreToldInTheTrayAndNewVersionsToTheAddin()
        {
            // Built by hand rather than through StartListeners, because this listener takes the
            // conflict service and the add-in connection directly.
            var messenger = new Messenger();
            messenger.Register<ShowSystemTrayMessage>(this, balloons.Add);
            var conflicts = new ConflictsProbe();
            var addin = new AddinProbe();
            // RegisterListeners subscribes to the probe's FileConflictDetected, and Detect raises
            // that event synchronously on the test thread.
            new UserNotificationListener(messenger, conflicts, addin).RegisterListeners();

            conflicts.Detect(new ConflictDetectionEventArgs(new InternalPath(@"\Docs\plan.docx"), FileConflictType.Renamed, "Ann"));
            var balloon = NextBalloon();
            Assert.Equal(Res("Notification_RemoteRename_Title"), balloon.Title);
            // The expected text takes the last segment of the internal path, "plan.docx", and the
            // user name passed with the event.
            Assert.Equal(string.Format(Res("Notification_RemoteRename_Message"), "plan.docx", "Ann"), balloon.Message);

            conflicts.Detect(new ConflictDetectionEventArgs(new InternalPath(@"\Docs\plan.docx"), FileConflictType.Content, "Ann"));
            Assert.Equal(Res("Notification_RemoteUpdate_Title"), NextBalloon().Title);
            // Exactly one message reached the add-in: the rename above sent none, and this content
            // change sent one.
            var sent = Assert.Single(addin.Sent);
            // The add-in receives the full internal path, not just the file name.
            Assert.Equal(@"\Docs\plan.docx", sent.FilePath);
            // The two choices are compared as literal strings, not resource texts.
            Assert.Equal(new[] { "Load new version", "Continue" }, sent.Actions);

            // A checked-out conflict must add neither a balloon nor a second add-in message.
            conflicts.Detect(new ConflictDetectionEventArgs(new InternalPath(@"\Docs\plan.docx"), FileConflictType.CheckedOut, "Ann"));
            Assert.False(balloons.TryTake(out _, TimeSpan.FromMilliseconds(200)));
            Assert.Single(addin.Sent);
        }

        // The login reminder: told when the app enters "drive mounted, online, actions pending, not
        // signed in", not again within two minutes, and again at once after leaving that state.
        [Fact]
        public void LoginReminderRemindsOnEnteringTheStateAndNotTwiceWithinTheIgnoreInterval()
        {
            var messenger = new Messenger();
            messenger.Register<ShowSystemTrayMessage>(this, balloons.Add);
            var appState = new AppStateProbe();
            var queue = new ActionQueueProbe();
            // The config probe has no value, so the settings use their defaults; the other test
            // shows these are two hours between reminders and a two-minute ignore interval.
            var reminder = new LoginReminder(appState, queue, messenger, new LoginReminderSettings(new AppConfigProbe()), new Log());
            reminder.Start();
            // The waiting state lacks UserAuthenticated. Adding that flag leaves the state, and so
            // does dropping HasPendingActions.
            const AppState waiting = AppState.DriveMounted | AppState.NetworkAvailable | AppState.HasPendingActions;

            // A change from the drive being mounted alone into the waiting state counts as
            // entering it, so the first reminder is expected.
            appState.Change(AppState.DriveMounted, waiting);
            var balloon = NextBalloon();
            Assert.Equal(Res("Login_Reminder_Title"), balloon.Title);
            Assert.Equal(Res("Login_Reminder_Message"), balloon.Message);

            // Current is set first, so any read of GetAppState during the count change returns the
            // waiting state. A count change of 3 within the ignore interval must not remind again.
            appState.Current = waiting;
            queue.ChangeCount(3);
            // Signing in leaves the waiting state, so this change must not remind either; the
            // assertion below covers both steps.
            appState.Change(AppState.DriveMounted, waiting | AppState.UserAuthenticated);
            Assert.False(balloons.TryTake(out _, TimeSpan.FromMilliseconds(200)));

            // Pending actions go away and then come back. Entering the state again reminds at
            // once, even though two minutes have not passed.
            appState.Change(waiting, AppState.DriveMounted | AppState.NetworkAvailable);
            appState.Change(AppState.DriveMounted | AppState.NetworkAvailable, waiting);
            Assert.Equal(Res("Login_Reminder_Title"), NextBalloon().Title);
        }

        [Fact]
        public void LoginReminderFrequencyIsReadFromConfigAndKeptBetweenOneAndTwelveHours()
        {
            // No config value gives the default of two hours.
            Assert.Equal(TimeSpan.FromHours(2), new LoginReminderSettings(new AppConfigProbe()).GetReminderFrequency());
            // Five hours lies inside the range and is kept as it is.
            Assert.Equal(TimeSpan.FromHours(5), new LoginReminderSettings(new AppConfigProbe(5)).GetReminderFrequency());
            // The probe holds a value of 0, which is clamped up to one hour.
            Assert.Equal(TimeSpan.FromHours(1), new LoginReminderSettings(new AppConfigProbe(0)).GetReminderFrequency());
            // Twenty-four hours is clamped down to twelve.
            Assert.Equal(TimeSpan.FromHours(12), new LoginReminderSettings(new AppConfigProbe(24)).GetReminderFrequency());
            // The ignore interval stays at two minutes whatever the configured frequency.
            Assert.Equal(TimeSpan.FromMinutes(2), new LoginReminderSettings(new AppConfigProbe(24)).GetIgnoreReminderInterval());
        }

        // The dashboard's errors: conflicts the user can resolve come first, then the actions the
        // drive gave up on, each told by its kind and whether the item is a folder.
        [Fact]
        public void ErrorsListConflictsThenFailuresAndFollowsBothServices()
        {
            var conflicts = new ConflictsProbe();
            // A rename from a.txt to b.txt; the view model is expected to name the item by its
            // source path, "a.txt".
            conflicts.Actions.Add(new RenameItem(new LocalId(1u), new InternalPath(@"\a.txt"), new InternalPath(@"\b.txt"), ItemType.File));
            var failures = new FailuresProbe();
            // A failed delete of a folder. Its message is chosen by the pair of failure kind and
            // item type, so this one expects the folder-delete text.
            failures.Actions.Add(new FailedAction(FailedActionType.Delete, ItemType.Folder, "Reports", "Delete Reports"));
            failures.Actions.Add(new FailedAction(FailedActionType.Upload, ItemType.File, "c.txt", "Upload c.txt"));

            var errors = Errors(conflicts, failures);

            // One conflict plus two failures gives 3, with the conflict listed at index 0.
            Assert.Equal(3, errors.Count);
            var recoverable = Assert.IsType<RecoverableErrorViewModel>(errors.Errors[0]);
            Assert.Equal("a.txt", recoverable.ItemName);
            // The recoverable error offers exactly one action, labelled with the Resolve text.
            Assert.Equal(Res("Action_Resolve"), Assert.Single(recoverable.Actions).Label);
            Assert.Equal(Res("Message_FolderDeleteFailed"), errors.Errors[1].ErrorMessage);
            Assert.Equal(Res("Message_FileUploadFailed"), errors.Errors[2].ErrorMessage);

            var counts = new List<int>();
            // Subscribing after construction means only the count reported after the change below
            // is recorded.
            errors.ErrorCountChanged += (sender, count) => counts.Add(count);
            failures.Actions.Clear();
            failures.Actions.Add(new FailedAction(FailedActionType.Delete, ItemType.File, "d.txt", "Delete d.txt"));
            // Raising FailedActionsChanged makes the view model rebuild its list from both
            // services: 1 conflict plus 1 failure gives a single report of 2.
            failures.Change();
            Assert.Equal(new[] { 2 }, counts);
            // Index 1 now holds the file delete, showing the old failures were replaced rather
            // than appended.
            Assert.Equal(Res("Message_FileDeleteFailed"), errors.Errors[1].ErrorMessage);
        }

        // The dashboard's sync status: only sync downloads count, and the counts start again from
        // zero once every queued item is done; paused follows the sync queue.
        [Fact]
        public void SyncStatusCountsSyncDownloadsAndFollowsThePause()
        {
            var messenger = new Messenger();
            var aggregator = new TransferMessageAggregator(messenger);
            var app = new AppProbe();
            var queue = new SyncQueueProbe();
            // Null is passed for dependencies this test does not use; the messenger is shared with
            // the aggregator so transfer messages reach the view model.
            var status = new SyncStatusViewModel(null, messenger, new Dispatcher(), aggregator, app, queue, null);
            app.FinishLogin();
            aggregator.Start();
            try
            {
                // Two sync downloads queued, one upload queued and one sync download complete.
                // Only the sync downloads count, giving 2 in total and 1 completed.
                messenger.Send(SyncStatus(TransferType.SyncDownload, TransferStatus.Queued));
                messenger.Send(SyncStatus(TransferType.SyncDownload, TransferStatus.Queued));
                messenger.Send(SyncStatus(TransferType.Upload, TransferStatus.Queued));
                messenger.Send(SyncStatus(TransferType.SyncDownload, TransferStatus.Complete));
                // The aggregator may hand the four on in two batches.
                Assert.True(SpinWait(() => status.IsSyncing && status.ItemsCompleted == 1));
                Assert.Equal(2, status.TotalItems);

                // The second completion finishes every queued item, so syncing stops and the
                // counts go back to 0.
                messenger.Send(SyncStatus(TransferType.SyncDownload, TransferStatus.Complete));
                Assert.True(SpinWait(() => !status.IsSyncing));
                Assert.Equal(0, status.TotalItems);

                queue.Pause();
                // Asserted at once, without waiting, so the pause is expected to reach the view
                // model synchronously through the probe's event.
                Assert.True(status.IsPaused);
            }
            finally
            {
                aggregator.Stop();
            }
        }

        /// <summary>
        /// The listener and the aggregator as the container builds them, on one messenger, the
        /// listener registered as InitApp registers it. The aggregator finds the transfers view model
        /// through the service locator.
        /// </summary>
        private IMessenger StartListeners(out IMessageAggregatorService aggregator, out IHardQuotaService quota)
        {
            // A fresh container on each call keeps registrations from one test out of the next.
            var ioc = new GalaSoft.MvvmLight.Ioc.SimpleIoc();
            ioc.Register<IMessenger, Messenger>();
            ioc.Register<TransfersViewModel>();
            ioc.Register<IUIDispatcherService, Dispatcher>();
            // Replaces the process-wide locator provider. This must happen before the aggregator
            // needs the transfers view model.
            CommonServiceLocator.ServiceLocator.SetLocatorProvider(() => ioc);

            var messenger = ioc.GetInstance<IMessenger>();
            // The test instance is the recipient, and every tray message is added to the balloons
            // queue.
            messenger.Register<ShowSystemTrayMessage>(this, balloons.Add);
            quota = new HardQuotaService();
            // Null is passed for dependencies these tests do not exercise. No message is handled
            // until RegisterMessageListeners has run.
            new GlobalMessageListener(null, messenger, new Dispatcher(), new Log(), quota, null, null, null, null, null, null).RegisterMessageListeners();
            // The aggregator is created but not started; callers start it after sending the
            // messages it should batch.
            aggregator = new MessageAggregatorService(new Log(), messenger);
            return messenger;
        }

        private ShowSystemTrayMessage NextBalloon()
        {
            // Fails with "no balloon" if nothing arrives within BalloonWait.
            Assert.True(balloons.TryTake(out var balloon, BalloonWait), "no balloon");
            return balloon;
        }

        /// <summary>
        /// The app's text of that name; the generated AppResources class is internal to the app.
        /// </summary>
        private static string Res(string name)
        {
            // A new resource manager reads the app assembly's embedded table under the current UI
            // culture, so the expected text matches what the app shows for that culture.
            return new System.Resources.ResourceManager("MeldaRix.Client.Windows.Ui.Resources.AppResources", typeof(Globals).Assembly).GetString(name);
        }

        private static bool SpinWait(Func<bool> condition)
        {
            // Returns false if the condition has not held within five seconds, and the callers
            // assert that result.
            return System.Threading.SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(5));
        }

        private static QueueItemCompleteMessage Upload(string name, TransferStatus status)
        {
            // A completed-queue message carrying a single child transfer status for a file with
            // the given name.
            var child = new TransferStatusMessage(null, new File { Name = name }, TransferType.Upload, status);
            return new QueueItemCompleteMessage(TransferType.Upload, status, new[] { child });
        }

        private static TransferStatusMessage SyncStatus(TransferType type, TransferStatus status)
        {
            // Only the transfer type and status vary between the tests' calls; the file name is
            // fixed.
            return new TransferStatusMessage(null, new File { Name = "x" }, type, status);
        }

        private static ErrorsViewModel Errors(ConflictsProbe conflicts, FailuresProbe failures)
        {
            var messenger = new Messenger();
            var dispatcher = new Dispatcher();
            // The actions provider shares the view model's messenger and dispatcher.
            var actions = new DashboardItemActionsProvider(null, messenger, dispatcher, null);
            return new ErrorsViewModel(null, messenger, dispatcher, null, failures, conflicts, new WindowManagerProbe(), actions, null, new Log());
        }

        /// <summary>
        /// Exposes its list live as the conflicted actions, so items added after construction are
        /// seen on the next read. Detect raises FileConflictDetected synchronously, and
        /// ConflictedActionCollectionChanged is never raised.
        /// </summary>
        private class ConflictsProbe : IConflictDetectionService
        {
            public event EventHandler<ConflictedActionCollectionChangedEventArgs> ConflictedActionCollectionChanged;
            public event EventHandler<ConflictDetectionEventArgs> FileConflictDetected;

            public List<IRemoteAction> Actions { get; } = new List<IRemoteAction>();

            public IEnumerable<IRemoteAction> ConflictedActions => Actions;

            public void Detect(ConflictDetectionEventArgs args)
            {
                FileConflictDetected?.Invoke(this, args);
            }

            public bool TryGetConflictedAction(LocalId id, out IRemoteAction action)
            {
                // Matches by Id and takes the first match if there are duplicates. It returns
                // false with a null action when no item matches.
                action = Actions.FirstOrDefault(a => a.Id.Equals(id));
                return action != null;
            }

            public bool TryGetCurrentConflictedFile(LocalId id, out ConflictedFile conflictedFile)
            {
                // Always reports that no current conflicted file exists.
                conflictedFile = null;
                return false;
            }

            public System.Threading.Tasks.Task ApplyPendingAddinChanges(string filePath)
            {
                return System.Threading.Tasks.Task.CompletedTask;
            }
        }

        /// <summary>
        /// GetFailedActions returns the list itself, so a test can change it and then call Change
        /// to raise FailedActionsChanged.
        /// </summary>
        private class FailuresProbe : IFailedActionService
        {
            public event EventHandler FailedActionsChanged;

            public List<FailedAction> Actions { get; } = new List<FailedAction>();

            public IReadOnlyCollection<FailedAction> GetFailedActions()
            {
                return Actions;
            }

            public void Change()
            {
                FailedActionsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Records each conflict message it is sent; starting and stopping connections does
        /// nothing.
        /// </summary>
        private class AddinProbe : IIpcConnectionManager
        {
            public List<ConflictMessage> Sent { get; } = new List<ConflictMessage>();

            public void StartNewConnection(string clientPipeName, string serverPipeName)
            {
            }

            public void Send(ConflictMessage conflictMessage)
            {
                Sent.Add(conflictMessage);
            }

            public void StopConnections()
            {
            }
        }

        /// <summary>
        /// Every window call does nothing, so showing a resolution window has no effect in tests.
        /// </summary>
        private class WindowManagerProbe : IConflictResolutionWindowManager
        {
            public void ShowResolutionWindow(IRemoteAction remoteAction)
            {
            }

            public void ShowResolutionWindowIfNotPresent(IRemoteAction remoteAction)
            {
            }

            public void CloseResolutionWindow(IRemoteAction remoteAction)
            {
            }
        }

        /// <summary>
        /// Change sets Current before raising the event, so a handler that calls GetAppState
        /// already sees the new state.
        /// </summary>
        private class AppStateProbe : IAppStateMaintainer
        {
            public event EventHandler<AppStatesEventArgs> AppStateChanged;

            public AppState Current { get; set; }

            public void Start()
            {
            }

            public AppState GetAppState()
            {
                return Current;
            }

            public void Change(AppState previous, AppState current)
            {
                Current = current;
                AppStateChanged?.Invoke(this, new AppStatesEventArgs(previous, current));
            }
        }

        /// <summary>
        /// The state is fixed at HasRunnableActions and StateChanged is never raised; ChangeCount
        /// raises only the count event.
        /// </summary>
        private class ActionQueueProbe : IRemoteActionQueue
        {
            public event EventHandler<QueueState> StateChanged;
            public event EventHandler<int> ActionCountChanged;

            public QueueState State => QueueState.HasRunnableActions;

            public void ChangeCount(int count)
            {
                ActionCountChanged?.Invoke(this, count);
            }
        }

        /// <summary>
        /// Answers only the key "LoginReminderFrequencyInHours", and only when built with a value;
        /// ContainsKey then returns true for any key.
        /// </summary>
        private class AppConfigProbe : IAppConfigSettingsProvider
        {
            private readonly int? frequency;

            public AppConfigProbe(int? frequency = null)
            {
                this.frequency = frequency;
            }

            public bool ContainsKey<T>(string key)
            {
                return frequency.HasValue;
            }

            public T GetValueOrDefault<T>(string key, T defaultValue)
            {
                return TryGetValue(key, out T value) ? value : defaultValue;
            }

            public bool TryGetValue<T>(string key, out T value)
            {
                // The cast through object succeeds only when T is int, the type the frequency is
                // stored as.
                value = frequency.HasValue && key == "LoginReminderFrequencyInHours" ? (T)(object)frequency.Value : default(T);
                return frequency.HasValue && key == "LoginReminderFrequencyInHours";
            }
        }

        /// <summary>
        /// The event argument is the opposite of IsPaused: false on pause and true on resume.
        /// IsPaused is set before the event is raised.
        /// </summary>
        private class SyncQueueProbe : ISyncTransferQueue
        {
            public event EventHandler<bool> SyncStatusChanged;

            public bool IsPaused { get; private set; }

            public void Pause()
            {
                IsPaused = true;
                SyncStatusChanged?.Invoke(this, false);
            }

            public void Resume()
            {
                IsPaused = false;
                SyncStatusChanged?.Invoke(this, true);
            }
        }
    }
}
