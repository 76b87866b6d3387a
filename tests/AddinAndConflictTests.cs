/*
 * Tests drive the product's add-in IPC and conflict classes against the fakes nested at the end of
 * the class. A real named-pipe server plays the add-in, while Conflicts, Windows,
 * AutomaticResolution, Resolutions, OpenFiles and Answers record calls or raise their events when
 * a test asks them to. Each test pushes a change through a fake, such as Conflicts.Change,
 * OpenFiles.Change or completing a TaskCompletionSource, and then asserts on what the fakes
 * recorded. Every pipe connect and read is bounded by Within, so a hang fails the test after five
 * seconds instead of blocking it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.ContextMenu.Factory;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.IPC.Addin;
using MeldaRix.Client.Windows.Ui.IPC.Addin.Factory;
using MeldaRix.Client.Windows.Ui.IPC.Addin.Manager;
using MeldaRix.Client.Windows.Ui.IPC.Addin.Receiver;
using MeldaRix.Client.Windows.Ui.IPC.Addin.Sender;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Services.Conflicts;
using MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The Office add-in's pipe, with the test as the add-in, and the conflict rules: the prompt,
    /// the automatic resolution, Explorer's Resolve and the answers of an upload conflict. Under
    /// Mono the "CFWIN" handshake and the app's receiving pipe do not start (they ask the pipe ACL
    /// for WindowsIdentity.User, which Mono does not implement), and a pipe write cannot wait for
    /// the reader (WaitForPipeDrain), so the app's sending pipe delivers one message.
    /// </summary>
    public class AddinAndConflictTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so these fakes start empty every time and are
        /// shared only by the objects built within one test.
        /// </summary>
        private readonly Log log = new Log();
        private readonly Conflicts conflicts = new Conflicts();
        private readonly Windows windows = new Windows();
        /// <summary>
        /// The upload has local id 1, which is why the expected window and resolution calls below
        /// end in " 1".
        /// </summary>
        private readonly UploadFile upload = new UploadFile(new LocalId(1u), new InternalPath(@"\Docs\Plan.docx"));

        [Fact]
        public async Task AddinGetsTheConflictPromptOnThePipeItNamed()
        {
            using (var addin = AddinPipe(out var addinPipeName))
            {
                var manager = new IpcConnectionManager(new AddinBidirectionalConnectionFactory(log, conflicts));
                // As the handshake does once the add-in has told the name of its pipe.
                manager.StartNewConnection(addinPipeName, "CFWIN-Server-" + addinPipeName);
                // The app joins the add-in's pipe as client, and the test fails if that does not
                // happen within five seconds.
                await Within(addin.WaitForConnectionAsync());

                // A path outside ASCII arrives whole.
                manager.Send(new ConflictMessage("A new version", @"\Docs\Plän.docx", "Content", new List<string> { "Load new version", "Continue" }));

                // Read decodes with Encoding.ASCII, which turns any non-ASCII byte into '?', so
                // the equality on Plän below can hold only if ä reaches the pipe as a JSON escape.
                var prompt = await Read(addin);
                Assert.Equal(@"\Docs\Plän.docx", (string)prompt["path"]);
                Assert.Equal("Content", (string)prompt["conflictReason"]);
                Assert.Equal("A new version", (string)prompt["message"]);
                // The answer buttons must arrive in the order they were given.
                Assert.Equal(new[] { "Load new version", "Continue" }, prompt["command"].Values<string>());
            }

            // Of two prompts told before the sender's loop wakes, the first is sent first.
            using (var addin = AddinPipe(out var addinPipeName))
            {
                // The sender is used on its own here, with no manager, so nothing has started its
                // loop when the two messages are queued.
                var sender = new AddinIpcSender(log, addinPipeName);
                sender.Send(@"{""path"":""a.docx""}");
                sender.Send(@"{""path"":""b.docx""}");
                // Start comes after both Send calls, so the loop wakes with two messages already
                // waiting.
                sender.Start(CancellationToken.None);
                await Within(addin.WaitForConnectionAsync());

                // Only one message is read, and it must be a.docx, the one queued first.
                Assert.Equal("a.docx", (string)(await Read(addin))["path"]);
            }
        }

        [Fact]
        public async Task LoadNewVersionAppliesTheChangesAndIsConfirmedToTheAddinOtherAnswersApplyNothing()
        {
            // Answers shares the test's log and conflicts, so the effects of its command handler
            // land in the fields asserted below.
            var answers = new Answers(log, conflicts);
            using (var addin = AddinPipe(out var addinPipeName))
            {
                // The confirmation read below can reach the pipe only through this connection,
                // which is given Answers as its receiver and a sender bound to the add-in's pipe.
                new AddinBidirectionalConnection(new AddinIpcSender(log, addinPipeName), answers).Start(CancellationToken.None);
                await Within(addin.WaitForConnectionAsync());

                // In the C# verbatim string, \\Docs\\Plan.docx is JSON text, and it parses to the
                // path \Docs\Plan.docx that is asserted next.
                await answers.Receive(@"{""command"":""Load new version"",""path"":""\\Docs\\Plan.docx""}");

                Assert.Equal(new[] { @"\Docs\Plan.docx" }, conflicts.Applied);
                var confirmation = await Read(addin);
                Assert.Equal("Apply new changes", (string)confirmation["command"]);
                Assert.Equal(@"\Docs\Plan.docx", (string)confirmation["path"]);
            }

            // Continue and None keep the local file; a message without a path or with an unknown
            // command is logged.
            await answers.Receive(@"{""command"":""Continue"",""path"":""a.docx""}");
            await answers.Receive(@"{""command"":""None"",""path"":""a.docx""}");
            // So far neither Continue nor None has logged a handler error.
            Assert.DoesNotContain(log.Errors, e => e.Contains("[AddinIpcCommandHandler]"));
            // This message has no path.
            await answers.Receive(@"{""command"":""Load new version""}");
            // Reload is not a command the handler knows.
            await answers.Receive(@"{""command"":""Reload"",""path"":""a.docx""}");
            // Only the earlier Load new version applied anything; the path-less one applied
            // nothing.
            Assert.Single(conflicts.Applied);
            // Only one message produced a confirmation, so Continue, None and both bad messages
            // send nothing back.
            Assert.Equal(1, answers.Confirmed);
            // The path-less message and the unknown command log one error each: 2 in all.
            Assert.Equal(2, log.Errors.Count(e => e.Contains("[AddinIpcCommandHandler]")));
        }

        [Fact]
        public void NewConflictsAreToldAndOnlyUploadsAreLeftToTheAutomaticResolutionSet()
        {
            var messenger = new Messenger();
            var told = new List<ShowSystemTrayMessage>();
            // Every ShowSystemTrayMessage sent on this messenger is collected in told.
            messenger.Register<ShowSystemTrayMessage>(this, told.Add);
            var automatic = new AutomaticResolution();
            var listener = new ConflictResolutionListener(conflicts, windows, new ConflictMessageDecider(conflicts), automatic, messenger, log);
            // Start is called twice, yet the assertions below expect exactly one tray message and
            // one window call per change, so a second Start must not subscribe a second time.
            listener.Start();
            listener.Start();
            // The rename has id 2 and the folder id 3, which appear in the expected window calls.
            var rename = new RenameItem(new LocalId(2u), new InternalPath(@"\Old"), new InternalPath(@"\New"), ItemType.Folder);
            var folder = new CreateFolder(new LocalId(3u), new InternalPath(@"\Minutes"));

            // None: one tray message for the lot and one window, for the first.
            conflicts.Change(new IRemoteAction[] { upload, rename }, new IRemoteAction[0]);
            // Two conflicts added in one change give the multi-action title.
            Assert.Equal(Text("Notification_MultiRemoteActions_Error_Title"), Assert.Single(told).Title);
            Assert.Equal(new[] { "show if none 1" }, windows.Calls);

            // Set: an upload is still told but resolved without a window; other conflicts still
            // ask, and one gone closes its window.
            automatic.Type = FileConflictResolutionType.Overwrite;
            conflicts.Change(new IRemoteAction[] { upload }, new IRemoteAction[] { rename });
            // One upload on its own gives the single-file update title.
            Assert.Equal(Text("Message_FileConflict_UpdateTitle"), told.Last().Title);
            conflicts.Change(new IRemoteAction[] { upload, folder }, new IRemoteAction[0]);
            // The upload gets no window in either change; the removed rename closes window 2 and
            // the new folder opens window 3.
            Assert.Equal(new[] { "show if none 1", "close 2", "show if none 3" }, windows.Calls);
            // The upload was handed to automatic resolution once in each of the two changes made
            // after the type was set.
            Assert.Equal(new[] { upload, upload }, automatic.Resolved);

            listener.Stop();
            conflicts.Change(new IRemoteAction[] { folder }, new IRemoteAction[0]);
            // After Stop, the last change adds no tray message and no window call, so both counts
            // stay at 3, one for each of the earlier changes.
            Assert.Equal(3, told.Count);
            Assert.Equal(3, windows.Calls.Count);
        }

        [Fact]
        public async Task ExplorerOffersResolveForOneConflictedItemAndItOpensThatConflictsWindow()
        {
            // The upload goes into Actions so that TryGetConflictedAction finds id 1.
            conflicts.Actions.Add(upload);
            // This item shares the upload's local id, so it counts as conflicted; other, with id
            // 5, does not.
            var conflicted = new FileSystemFile { LocalId = upload.Id };
            var other = new FileSystemFile { LocalId = new LocalId(5u) };
            // Only the user connection and the conflicts are given, so these calls must not reach
            // any other argument for these items.
            var menu = new ContextMenuPermissionService(null, null, null, null, null, new UserConnection(), conflicts);

            Assert.Equal(ContextMenuAction.Resolve, await menu.GetAllowedActions(conflicted));
            // With two items selected, Resolve is not offered, even though one of them is
            // conflicted.
            Assert.Equal(ContextMenuAction.Unspecified, await menu.GetAllowedActions(new List<Item> { conflicted, other }));

            var actions = new ContextMenuActionFactory(null, null, null, null, null, null, null, null, null, log, null, null, null, windows, conflicts, new Dispatcher());
            // Id 5 has no conflicted action, so this Execute records no window call.
            await actions.GetResolveAction(other).Execute();
            await actions.GetResolveAction(conflicted).Execute();
            // The single call uses ShowResolutionWindow, not the if-not-present variant.
            Assert.Equal(new[] { "show 1" }, windows.Calls);
        }

        [Fact]
        public async Task UploadConflictOffersCopyOrDiscardOnceLoadedAndClosedOverwriteOnlyForContentAndEachAnswerResolves()
        {
            // The remote item stays pending until SetResult, standing for a load that has not
            // finished.
            var remote = new TaskCompletionSource<Item>();
            // CheckedOut is the conflict type; per the test's name, Overwrite is offered only for
            // Content.
            conflicts.Files[upload.Id] = new ConflictedFile(FileConflictType.CheckedOut, remote.Task);
            var files = new OpenFiles();
            var resolutions = new Resolutions();
            var reporting = new Lazy<IReportingService>(() => new Reporting());
            var factory = new ConflictResolutionViewModelFactory(new AppService(null, null, null, reporting, new Lazy<ILogger>(() => log)),
                new Messenger(), new Dispatcher(), resolutions, conflicts, files, log, null);
            var viewModel = (UploadConflictResolutionViewModel)factory.GetViewModel(upload);
            var resolved = 0;
            viewModel.ConflictResolved += (sender, args) => resolved++;

            // Save a copy stays disabled while the remote item has not loaded.
            Assert.False(viewModel.SaveACopyCommand.CanExecute());
            remote.SetResult(new Item());
            // SpinUntil polls for up to five seconds, because the view model may pick up the
            // loaded item asynchronously.
            Assert.True(SpinWait.SpinUntil(() => viewModel.SaveACopyCommand.CanExecute(), 5000));
            Assert.False(viewModel.CanOverwrite);
            // With the file open locally, Discard is disabled; closing it again lets the Discard
            // below run.
            files.Change(open: true);
            Assert.False(viewModel.DiscardCommand.CanExecute());
            files.Change(open: false);

            // A failed answer is logged and still closes the window.
            await viewModel.SaveACopyCommand.ExecuteAsync();
            await viewModel.DiscardCommand.ExecuteAsync();
            // From here on, Record returns a faulted task, so only Overwrite fails.
            resolutions.Fail = true;
            await viewModel.OverwriteCommand.ExecuteAsync();
            // Each call carries the upload's id 1.
            Assert.Equal(new[] { "SaveACopy 1", "Discard 1", "Overwrite 1" }, resolutions.Calls);
            // All three answers raise ConflictResolved, including the one that failed.
            Assert.Equal(3, resolved);
            // Only the failed Overwrite is logged.
            Assert.Single(log.Errors);
        }

        private static string Text(string name)
        {
            // Reads the resource string from the UI assembly for the current culture, so the title
            // assertions compare against the same localized text the app uses.
            return new System.Resources.ResourceManager("MeldaRix.Client.Windows.Ui.Resources.AppResources", typeof(MeldaRix.Client.Windows.Ui.Globals).Assembly).GetString(name);
        }

        /// <summary>
        /// The add-in's side of the pipe the app joins as client.
        /// </summary>
        private static NamedPipeServerStream AddinPipe(out string name)
        {
            // A fresh GUID makes every pipe name unique, so pipes from different tests or runs
            // cannot collide.
            name = "addin-" + Guid.NewGuid().ToString("N");
            return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private static async Task<JObject> Read(NamedPipeServerStream pipe)
        {
            // A single read of at most 4096 bytes is parsed, so each message must arrive whole in
            // one chunk.
            var buffer = new byte[4096];
            var read = pipe.ReadAsync(buffer, 0, buffer.Length);
            await Within(read);
            return JObject.Parse(Encoding.ASCII.GetString(buffer, 0, await read));
        }

        private static async Task Within(Task task)
        {
            // WhenAny returns whichever task finishes first; if the five-second delay wins,
            // Assert.Same fails. The task itself is not cancelled.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(5000)));
        }

        /// <summary>
        /// Stands where AddinIpcReceiver hands each message it reads to a command handler and
        /// passes the handler's confirmation on; the receiver's pipe does not start under Mono.
        /// </summary>
        private class Answers : IAddinIpcReceiver
        {
            private readonly Log log;
            private readonly Conflicts conflicts;

            public Answers(Log log, Conflicts conflicts)
            {
                this.log = log;
                this.conflicts = conflicts;
            }

            public event EventHandler Disconnected;
            public event EventHandler<JsonEventArgs> JsonEvent;

            /// <summary>
            /// Start does nothing and Disconnected is never raised; messages come in only through
            /// Receive.
            /// </summary>
            public void Start(CancellationToken cancellationToken) { }

            public int Confirmed { get; private set; }

            public Task Receive(string json)
            {
                // Each message gets its own AddinIpcCommandHandler, built from the raw JSON text.
                var handler = new AddinIpcCommandHandler(log, json, conflicts);
                // Each confirmation is counted and then raised again as this receiver's JsonEvent,
                // with this as the sender.
                handler.JsonEvent += (sender, args) =>
                {
                    Confirmed++;
                    JsonEvent?.Invoke(this, args);
                };
                return handler.Handle();
            }
        }

        private class Conflicts : IConflictDetectionService
        {
            public event EventHandler<ConflictedActionCollectionChangedEventArgs> ConflictedActionCollectionChanged;
            public event EventHandler<ConflictDetectionEventArgs> FileConflictDetected;

            public List<IRemoteAction> Actions { get; } = new List<IRemoteAction>();
            public Dictionary<LocalId, ConflictedFile> Files { get; } = new Dictionary<LocalId, ConflictedFile>();
            public List<string> Applied { get; } = new List<string>();

            public IEnumerable<IRemoteAction> ConflictedActions => Actions;

            public void Change(IRemoteAction[] added, IRemoteAction[] removed)
            {
                // Change only raises the event; it leaves Actions as it is, so ConflictedActions
                // does not follow the changes.
                ConflictedActionCollectionChanged?.Invoke(this, new ConflictedActionCollectionChangedEventArgs(added.ToImmutableArray(), removed.ToImmutableArray()));
            }

            public bool TryGetConflictedAction(LocalId id, out IRemoteAction action)
            {
                // Matches on Id.Equals and returns false when nothing matches, leaving action
                // null.
                action = Actions.FirstOrDefault(a => a.Id.Equals(id));
                return action != null;
            }

            public bool TryGetCurrentConflictedFile(LocalId id, out ConflictedFile conflictedFile) => Files.TryGetValue(id, out conflictedFile);

            public Task ApplyPendingAddinChanges(string filePath)
            {
                Applied.Add(filePath);
                return Task.CompletedTask;
            }
        }

        private class AutomaticResolution : IAutoConflictResolutionService
        {
            /// <summary>
            /// ConfliguredResolutionType and Type read and write the same value, which starts at
            /// the enum's default.
            /// </summary>
            public FileConflictResolutionType ConfliguredResolutionType { get => Type; set => Type = value; }

            public FileConflictResolutionType Type { get; set; }

            public List<UploadFile> Resolved { get; } = new List<UploadFile>();

            public bool TryResolve(UploadFile uploadFile)
            {
                // Every upload is recorded and reported as resolved.
                Resolved.Add(uploadFile);
                return true;
            }
        }

        private class Resolutions : IConflictResolutionService
        {
            public List<string> Calls { get; } = new List<string>();

            public bool Fail { get; set; }

            public Task SaveACopy(UploadFile uploadFile) => Record("SaveACopy", uploadFile);
            public Task Overwrite(UploadFile uploadFile) => Record("Overwrite", uploadFile);
            public Task Discard(IRemoteAction action) => Record("Discard", action);
            /// <summary>
            /// Rename is not expected in these tests and throws if it is called.
            /// </summary>
            public Task<FileName> Rename(IRemoteAction action) => throw new NotSupportedException();

            /// <summary>
            /// Records entries such as "SaveACopy 1". When Fail is set, it returns a faulted task
            /// instead of throwing, so the failure surfaces only when the caller awaits.
            /// </summary>
            private Task Record(string choice, IRemoteAction action)
            {
                Calls.Add(choice + " " + action.Id);
                return Fail ? Task.FromException(new InvalidOperationException(choice)) : Task.CompletedTask;
            }
        }

        private class OpenFiles : IRunningFiles
        {
            private bool open;

            public event EventHandler<MountPointPath> FileOpen;
            public event EventHandler<MountPointPath> FileClosed;

            public void Change(bool open)
            {
                // The flag is set before the event is raised, so a handler that calls
                // IsFileOpenLocally already sees the new state.
                this.open = open;
                (open ? FileOpen : FileClosed)?.Invoke(this, default(MountPointPath));
            }

            /// <summary>
            /// Always empty; only IsFileOpenLocally carries state.
            /// </summary>
            public IReadOnlyList<MountPointPath> GetCurrentOpenFiles() => new MountPointPath[0];
            /// <summary>
            /// Ignores the id, so every item has the same open state.
            /// </summary>
            public bool IsFileOpenLocally(LocalId localId) => open;
        }

        private class UserConnection : IUserConnectionService
        {
            /// <summary>
            /// Always connected, so the context menu's connection check passes.
            /// </summary>
            public bool IsUserConnected => true;
            public void Initialize() { }
        }

        private class Windows : IConflictResolutionWindowManager
        {
            public List<string> Calls { get; } = new List<string>();

            /// <summary>
            /// Each call is recorded as its kind plus the action's id, for example "show 1".
            /// </summary>
            public void ShowResolutionWindow(IRemoteAction remoteAction) => Calls.Add("show " + remoteAction.Id);
            public void ShowResolutionWindowIfNotPresent(IRemoteAction remoteAction) => Calls.Add("show if none " + remoteAction.Id);
            public void CloseResolutionWindow(IRemoteAction remoteAction) => Calls.Add("close " + remoteAction.Id);
        }
    }
}
