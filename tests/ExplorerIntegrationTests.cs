/*
 * Drives the services the Explorer extension talks to against an in-memory server whose records
 * the constructor seeds. The LocalItemStore starts empty, so items reached by drive path are
 * loaded from those records through ItemService and its folder refresher. Requests arrive in three
 * ways: NUL-terminated strings over WindowsIpc to a ClientWorker, JSON text through JsonHandler,
 * and direct calls on ContextMenuActionHandler or ContextMenuPermissionService. Within a test, the
 * store, the sync, quota and conflict services and the connection flag are shared by every service
 * built over them, so changing one field changes later answers. xUnit creates a new instance for
 * each test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.Windows.Cbfs.Badge;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Enums;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Local.Items;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota;
using MeldaRix.Client.Windows.Cbfs.Refresh;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Cbfs.Transfer.Downloads;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Worker;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.ContextMenu.Factory;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Interop;
using MeldaRix.Client.Windows.Ui.IPC;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;
using File = MeldaRix.Api.Client.Models.File;
using PermissionService = MeldaRix.Client.Windows.Cbfs.Permissions.PermissionService;

namespace BackEnd.Tests
{
    /// <summary>
    /// The Explorer extension's side of the app: the native pipe, the JSON requests and
    /// answers, the menu a selection gets and the commands the handler dispatches. The drive holds
    /// what the in-memory server lists: \Docs (a.txt, b.txt) and the personal folder \Mine (Plans).
    /// The GetAllowedActions test sets the locator JsonHandler resolves the action service from.
    /// </summary>
    [Collection("ServiceLocator")]
    public class ExplorerIntegrationTests
    {
        /// <summary>
        /// Every item but Top is granted these five server actions, so the menu answers depend on
        /// the item's state, the quota, sync and the connection; Top gets only CanView.
        /// </summary>
        private const ItemAction AllActions = ItemAction.CanView | ItemAction.CanDownload | ItemAction.CanSend | ItemAction.CanUpload | ItemAction.CanManagePermissions;

        private readonly InternalMeldaRixClient server = new InternalMeldaRixClient("https://acme.example/sf/v3", null);
        /// <summary>
        /// The tests create nothing under this root: Mounted builds request paths from it, and the
        /// last test makes a sibling folder with a -local suffix for real files.
        /// </summary>
        private readonly string mountRoot = Path.Combine(Path.GetTempPath(), "ExplorerIntegration-" + Guid.NewGuid().ToString("N"));
        private readonly LocalItemStore store = new LocalItemStore();
        private readonly SyncService syncService = new SyncService();
        private readonly ConflictDetectionService conflictDetectionService = new ConflictDetectionService();
        private readonly HardQuotaService hardQuotaService = new HardQuotaService();
        /// <summary>
        /// Starts connected; the menu test turns it off as its last step, when nothing may be
        /// offered any more.
        /// </summary>
        private readonly UserConnection userConnection = new UserConnection { IsUserConnected = true };
        private readonly IdentityService identityService = new IdentityService();
        private readonly Log log = new Log();
        private readonly MountPointService mountPointService;
        private readonly ItemService itemService;
        private readonly LocalItemService localItemService;
        private readonly InternalActionService internalActionService;
        private readonly ContextMenuPermissionService permissionService;

        public ExplorerIntegrationTests()
        {
            // The same user is both the app's user and the server's current user. So a lock owned
            // by id me counts as the user's own (CheckIn is offered), and a CheckOut through the
            // server locks the file to me.
            identityService.AppUser = server.CurrentUser = new User { Id = "me", Email = "me@example.com" };
            // Top is the parent of Docs and Mine, which the drive shows as \Docs and \Mine, so Top
            // is the drive root \. With only CanView, it offers nothing but RefreshContent.
            Keep(new Folder { Id = "top", Name = "Top", Info = new ItemInfo { Actions = ItemAction.CanView } });
            Keep(new Folder { Id = "fo-docs", Name = "Docs", Parent = new Folder { Id = "top" }, Info = new ItemInfo { Actions = AllActions } });
            // Parents are bare Folder objects carrying only an Id, which is how the records link
            // to each other; only a.txt has a SemanticPath.
            Keep(new File { Id = "fi-a", Name = "a.txt", SemanticPath = "Docs/a.txt", Parent = new Folder { Id = "fo-docs" }, Info = new ItemInfo { Actions = AllActions } });
            Keep(new File { Id = "fi-b", Name = "b.txt", Parent = new Folder { Id = "fo-docs" }, Info = new ItemInfo { Actions = AllActions } });
            Keep(new Folder { Id = "box", Name = "Mine", Parent = new Folder { Id = "top" }, Info = new ItemInfo { Actions = AllActions } });
            Keep(new Folder { Id = "fo-plans", Name = "Plans", Parent = new Folder { Id = "box" }, Info = new ItemInfo { Actions = AllActions } });

            // One FolderRefresher serves both ItemService and InternalActionService, so a refresh
            // by path affects the items the item service hands out.
            var remoteItemService = new RemoteItemService(server);
            var folderRefresher = new FolderRefresher(store, server, remoteItemService);
            mountPointService = new MountPointService(new MountedDrive(mountRoot));
            itemService = new ItemService(store, folderRefresher);
            localItemService = new LocalItemService(store, syncService);
            internalActionService = new InternalActionService(store, folderRefresher, itemService, mountPointService);
            // Built over the same syncService, hardQuotaService, userConnection and
            // conflictDetectionService fields that the tests change, so a change there shows in
            // the next GetAllowedActions without rebuilding anything.
            permissionService = new ContextMenuPermissionService(
                new PermissionService(identityService, server),
                new PathHelper(),
                new SyncActions(new ForcedOfflineSyncDecider()),
                localItemService,
                new HardQuotaActionBlacklist(hardQuotaService, localItemService),
                userConnection,
                conflictDetectionService);
        }

        [Fact]
        public void ExplorerExtensionShakesHandsThenGetsJsonAnswersOverTheNativePipe()
        {
            var autoConflictResolution = new AutoConflictResolution();
            // No action service is given: the requests sent in this test are answered by the badge
            // service, the conflict-resolution service or the handler itself.
            var handler = new ContextMenuActionHandler(log, new Lazy<IContextMenuActionService>(() => null), new Lazy<IBadgeService>(() => new BadgeService(mountPointService, localItemService, conflictDetectionService)));
            var file = Held<FileSystemFile>(@"\Docs\a.txt");
            // The lock is set on the item the store hands out for this path, and an owner other
            // than me is what the badge service then reports as CheckedOut.
            file.FileLockInfo = new FileLock { Owner = new User { Id = "someone" } };
            // A unique pipe name for each run keeps its pipe apart from others.
            var pipeName = "ExplorerIntegration-" + Guid.NewGuid().ToString("N");

            // The app's end, as Listener runs it: bind, listen, accept, and a ClientWorker for the
            // connection.
            using (var listener = new Listener(log, new Reporting(), handler, null, new Lazy<IAutoConflictResolutionService>(() => autoConflictResolution)))
            {
                Assert.Equal(SfResult.SfSuccess, WindowsIpc.WinIpcCreate(out var serverHandle));
                // Strings cross the native API as UTF-8 bytes with a closing NUL, and this name
                // must match the one the extension connects to.
                Assert.Equal(SfResult.SfSuccess, WindowsIpc.WinIpcBind(serverHandle, Encoding.UTF8.GetBytes(pipeName + "\0"), 1, Encoding.UTF8.GetBytes("D:P\0")));
                Assert.Equal(SfResult.SfSuccess, WindowsIpc.WinIpcListen(serverHandle));
                var served = new Thread(() =>
                {
                    // Accepts one connection and runs its ClientWorker on this thread until the
                    // connection ends, which is what served.Join waits for.
                    if (WindowsIpc.WinIpcAccept(serverHandle, out var connection) == SfResult.SfSuccess)
                    {
                        new ClientWorker(connection, listener, log, new Reporting(), handler, null, new Lazy<IAutoConflictResolutionService>(() => autoConflictResolution)).ThreadMain();
                    }
                });
                served.Start();

                // The extension's end.
                Assert.Equal(SfResult.SfSuccess, WindowsIpc.WinIpcCreate(out var extension));
                Assert.Equal(SfResult.SfSuccess, WindowsIpc.WinIpcConnect(extension, Encoding.UTF8.GetBytes(pipeName + "\0")));
                // The app speaks first: it sends its handshake string, and the extension must
                // answer with the one the app expects. The next test sends a different one and
                // loses the connection.
                Assert.Equal("MELDARIX.COM", Receive(extension));
                Assert.Equal(SfResult.SfSuccess, WindowsIpc.WinIpcSend(extension, Encoding.UTF8.GetBytes("OBROTRO.COM\0")));

                // Each request is a JSON object sent as one NUL-terminated string, and it gets
                // exactly one JSON answer before the next is sent. The answer's response object
                // carries the result code both as a number and as text.
                var badge = Ask(extension, new JObject { ["command"] = "GetBadge", ["localPath"] = Mounted(@"\Docs\a.txt") });
                Assert.Equal((uint)SfResult.SfSuccess, (uint)badge["response"]["SfResult"]);
                Assert.Equal((int)Badges.CheckedOut, (int)badge["badge"]);

                // An unknown command name is answered with an error and does not end the
                // connection, as the further requests on it show.
                var unknown = Ask(extension, new JObject { ["command"] = "Rename", ["localPaths"] = new JArray(Mounted(@"\Docs\a.txt")) });
                Assert.Equal("SfError_UnknownCommand", (string)unknown["response"]["SfResult_txt"]);

                // A request without a command field is a protocol error, which is a different code
                // from an unknown command.
                var noCommand = Ask(extension, new JObject { ["localPath"] = Mounted(@"\Docs\a.txt") });
                Assert.Equal("SfError_InvalidProtocol", (string)noCommand["response"]["SfResult_txt"]);

                // The type arrives as its enum name and is set on the service; an unknown name is
                // answered with its own error.
                var set = Ask(extension, new JObject { ["command"] = "SetAutoConflictResolutionType", ["fileConflictResolutionType"] = "SaveACopy" });
                Assert.Equal("SfSuccess", (string)set["response"]["SfResult_txt"]);
                Assert.Equal(FileConflictResolutionType.SaveACopy, autoConflictResolution.ConfliguredResolutionType);
                var notSet = Ask(extension, new JObject { ["command"] = "SetAutoConflictResolutionType", ["fileConflictResolutionType"] = "NoSuchType" });
                Assert.Equal("SfError_UnableToSetAutoConflictResolutionType", (string)notSet["response"]["SfResult_txt"]);

                // Closing its end ends the worker.
                WindowsIpc.WinIpcDestroy(extension);
                // Fails if the worker's thread is still running five seconds after the extension's
                // end is destroyed.
                Assert.True(served.Join(5000));
                WindowsIpc.WinIpcDestroy(serverHandle);
            }
        }

        [Fact]
        public void AWrongHandshakeGetsNoAnswers()
        {
            var pipeName = "ExplorerIntegration-" + Guid.NewGuid().ToString("N");
            using (var listener = new Listener(log, new Reporting(), null, null, null))
            {
                // Return codes go unchecked here; the outcome is read from the extension's end and
                // from the log.
                WindowsIpc.WinIpcCreate(out var serverHandle);
                WindowsIpc.WinIpcBind(serverHandle, Encoding.UTF8.GetBytes(pipeName + "\0"), 1, null);
                WindowsIpc.WinIpcListen(serverHandle);
                var served = new Thread(() =>
                {
                    WindowsIpc.WinIpcAccept(serverHandle, out var connection);
                    // The handler and services are null, because after a wrong handshake no
                    // request is expected to reach them.
                    new ClientWorker(connection, listener, log, new Reporting(), null, null, null).ThreadMain();
                });
                served.Start();

                WindowsIpc.WinIpcCreate(out var extension);
                WindowsIpc.WinIpcConnect(extension, Encoding.UTF8.GetBytes(pipeName + "\0"));
                // The app's handshake is read and ignored, and a different string is sent back.
                Receive(extension);
                WindowsIpc.WinIpcSend(extension, Encoding.UTF8.GetBytes("EXAMPLE.COM\0"));

                // The worker ends by itself after the bad handshake, and the extension's next
                // receive then reports that the connection has ended.
                Assert.True(served.Join(5000));
                Assert.Equal(SfResult.SfError_IpcEnded, WindowsIpc.WinIpcReceiveString(extension, out _));
                WindowsIpc.WinIpcDestroy(extension);
                WindowsIpc.WinIpcDestroy(serverHandle);
            }

            // The handshake failure is logged as an error that mentions ValidateHandShake.
            Assert.Contains(log.Errors, error => error.Contains("ValidateHandShake"));
        }

        [Fact]
        public void GetAllowedActionsAnswersTheMenuOfTheSelectionAndResolvePathFindsAServerFile()
        {
            // Built over the constructor's services, with a PathResolver for ResolvePath; the
            // other arguments are null, which GetAllowedActions and ResolvePath get by with.
            var actionService = new ContextMenuActionService(null, itemService, internalActionService, mountPointService, localItemService, null, permissionService, log, null, null, null, new PathResolver(itemService, new RemoteItemService(server), internalActionService, mountPointService, new PathHelper()), null, null);
            var ioc = new SimpleIoc();
            ioc.Register<IContextMenuActionService>(() => actionService);
            // JsonHandler is given no action service and resolves it through the static
            // CommonServiceLocator, so the locator is set here. Because the locator is
            // process-wide, the class is in the ServiceLocator collection, and xUnit does not run
            // tests of one collection in parallel with each other.
            CommonServiceLocator.ServiceLocator.SetLocatorProvider(() => ioc);

            // For the two files together the answer is exactly these five flags, so check-out,
            // favorite and the other single-item entries are absent.
            var menu = Handle(new JObject { ["command"] = "GetAllowedActions", ["localPaths"] = new JArray(Mounted(@"\Docs\a.txt"), Mounted(@"\Docs\b.txt")) });
            var allowed = (ContextMenuAction)(int)menu["allowedActions"];
            Assert.Equal(ContextMenuAction.ShareEmail | ContextMenuAction.ShareGetLink | ContextMenuAction.ShareEmailApp | ContextMenuAction.Download | ContextMenuAction.Sync, allowed);

            // A path the drive does not hold leaves the whole selection without a menu.
            var partly = Handle(new JObject { ["command"] = "GetAllowedActions", ["localPaths"] = new JArray(Mounted(@"\Docs\a.txt"), Mounted(@"\Docs\gone.txt")) });
            Assert.Equal(0, (int)partly["allowedActions"]);
            // An empty list gets a MissingPath error, not an empty menu.
            Assert.Equal("SfError_MissingPath", (string)Handle(new JObject { ["command"] = "GetAllowedActions", ["localPaths"] = new JArray() })["response"]["SfResult_txt"]);

            // The URI is the one Keep gave to fi-a's record, so the server finds that record and
            // the answer is a.txt's path on the drive.
            var resolved = Handle(new JObject { ["command"] = "ResolvePath", ["fileUri"] = server.Items.GetEntityUriFromId("fi-a").ToString() });
            Assert.Equal(Mounted(@"\Docs\a.txt"), (string)resolved["path"]);
            // Text that is not a URI is answered with an error code inside a normal JSON answer.
            Assert.Equal("SfError_UnableToResolvePath", (string)Handle(new JObject { ["command"] = "ResolvePath", ["fileUri"] = "not a uri" })["response"]["SfResult_txt"]);
        }

        [Fact]
        public async Task TheMenuFollowsTheUserTheFolderTheQuotaAndTheSyncState()
        {
            // A folder in the personal folder: requests and upload go while the user is over quota.
            var plans = new List<Item> { Held<FileSystemFolder>(@"\Mine\Plans") };
            // GetAllowedActions takes either a list or a single item. HasFlag given several flags
            // OR-ed together is true only when each of them is set.
            var withinQuota = await permissionService.GetAllowedActions(plans);
            Assert.True(withinQuota.HasFlag(ContextMenuAction.Upload | ContextMenuAction.RequestEmail | ContextMenuAction.ManageFolderPermissions | ContextMenuAction.RefreshContent));
            hardQuotaService.UserIsOverQuota = true;
            var blocked = ContextMenuAction.RequestEmail | ContextMenuAction.RequestCopyLink | ContextMenuAction.RequestEmailApp | ContextMenuAction.Upload;
            // Over quota, exactly the three request actions and Upload are removed, and every
            // other flag stays.
            Assert.Equal(withinQuota & ~blocked, await permissionService.GetAllowedActions(plans));

            // Outside the personal folder the quota blocks nothing.
            var docs = new List<Item> { Held<FileSystemFolder>(@"\Docs") };
            // The quota flag is not reset in this test, so this step and all later ones run over
            // quota.
            Assert.True((await permissionService.GetAllowedActions(docs)).HasFlag(ContextMenuAction.Upload));

            // Synced items are offered online-only, online-only ones offline.
            var a = Held<FileSystemFile>(@"\Docs\a.txt");
            Assert.True((await permissionService.GetAllowedActions(a)).HasFlag(ContextMenuAction.Sync));
            // Syncing through the shared syncService is enough for the menu to change, and a stays
            // synced for the rest of the test.
            syncService.SyncItem(a);
            var synced = await permissionService.GetAllowedActions(a);
            Assert.True(synced.HasFlag(ContextMenuAction.Unsync) && !synced.HasFlag(ContextMenuAction.Sync));

            // A file the user holds checked out is checked in, not discarded; a favorite is removed.
            a.FileLockInfo = new FileLock { Owner = new User { Id = "me" } };
            a.Favorite = new Favorite();
            // The lock and the favorite are set on the held item only; the server's record is left
            // unchanged.
            var mine = await permissionService.GetAllowedActions(a);
            Assert.True(mine.HasFlag(ContextMenuAction.CheckIn | ContextMenuAction.RemoveFavorite));
            // HasFlag on an OR is true only if all the flags are set, so each action that must be
            // absent is tested on its own.
            Assert.False(mine.HasFlag(ContextMenuAction.CheckOut) || mine.HasFlag(ContextMenuAction.DiscardCheckOut) || mine.HasFlag(ContextMenuAction.Favorite));

            // The top folder can only be refreshed; signed out, nothing is offered.
            Assert.Equal(ContextMenuAction.RefreshContent, await permissionService.GetAllowedActions(Held<FileSystemFolder>(@"\")));
            // Last step: a is now synced, locked by the user and a favorite, and the quota is
            // still exceeded, yet it gets no actions at all once the user is not connected.
            userConnection.IsUserConnected = false;
            Assert.Equal(ContextMenuAction.Unspecified, await permissionService.GetAllowedActions(a));
        }

        [Fact]
        public async Task EachCommandReachesItsActionWithThePathsItTakes()
        {
            var actions = new RecordedActions();
            var handler = new ContextMenuActionHandler(log, new Lazy<IContextMenuActionService>(() => actions), new Lazy<IBadgeService>(() => null));
            var paths = new List<MountPointPath> { new MountPointPath(Mounted(@"\Docs\a.txt")), new MountPointPath(Mounted(@"\Docs\b.txt")) };
            // Maps each command name the handler accepts to the call it should make, recorded as
            // the method name plus file names. Some names differ from the method they reach: the
            // two EmailApp commands reach the WithEmailApp methods. Single-path actions receive
            // the first path, a.txt, except one command that receives b.txt, the last; list
            // actions receive both, recorded as all.
            var commands = new Dictionary<string, string>
            {
                ["RefreshContent"] = "RefreshContent all", ["OpenInMeldaRix"] = "OpenInMeldaRix b.txt", ["ShareEmail"] = "ShareEmail all",
                ["ShareLink"] = "ShareLink all", ["ShareEmailApp"] = "ShareWithEmailApp all", ["InitiateWorkflow"] = "InitiateWorkflow a.txt",
                ["RequestEmail"] = "RequestEmail a.txt", ["RequestLink"] = "RequestLink a.txt", ["RequestEmailApp"] = "RequestWithEmailApp a.txt",
                ["AddPeopleToFolder"] = "AddPeopleToFolder a.txt", ["ManageFolderPermissions"] = "ManageFolderPermissions a.txt", ["ViewDetails"] = "ViewDetails a.txt",
                ["AddFavorite"] = "AddFavorite a.txt", ["RemoveFavorite"] = "RemoveFavorite a.txt", ["CheckOut"] = "CheckOut a.txt", ["CheckIn"] = "CheckIn a.txt",
                ["DiscardCheckOut"] = "DiscardCheckOut a.txt", ["Download"] = "Download all", ["Upload"] = "Upload a.txt", ["Sync"] = "Sync all", ["Unsync"] = "Unsync all",
                ["OpenOriginalLocation"] = "OpenOriginalLocation a.txt", ["Resolve"] = "Resolve all", ["ConnectorSignIn"] = "ConnectorSignIn a.txt",
            };

            foreach (var command in commands)
            {
                // Every command gets the same two paths, must answer SfSuccess, and must add its
                // own call, which is checked against the latest entry.
                var answer = JObject.Parse(await handler.ExecuteCommand(command.Key, paths));
                Assert.Equal("SfSuccess", (string)answer["response"]["SfResult_txt"]);
                Assert.Equal(command.Value, actions.Calls.Last());
            }

            // Exactly one call per command, so no command triggers a second action.
            Assert.Equal(commands.Count, actions.Calls.Count);
            // Command names are case-sensitive: the lower-case form of a valid command is unknown.
            Assert.Equal("SfError_UnknownCommand", (string)JObject.Parse(await handler.ExecuteCommand("refreshcontent", paths))["response"]["SfResult_txt"]);
        }

        [Fact]
        public async Task CheckOutLocksTheServersFileForTheUserAndCheckInOrDiscardReleasesIt()
        {
            var messenger = new Messenger();
            var sent = new List<object>();
            // Registered for object with derived messages included, so every message sent on this
            // messenger is captured, in order.
            messenger.Register<object>(this, true, message => sent.Add(message));
            var appService = new AppService(new Lazy<IMeldaRixClient>(() => server), null, null, new Lazy<IReportingService>(() => new Reporting()), new Lazy<ILogger>(() => log));
            // Only the check-in/check-out factory is real, and ContextMenuActionFactory gets nulls
            // for every other kind of action; this test uses only check-out, check-in and discard.
            var checkInCheckOut = new CheckinCheckoutActionFactory(new PermissionService(identityService, server), appService, localItemService, null, new Reporting(), null, new FileSystemNotifier(), messenger, new Dispatcher(), log, new CapabilityService(), identityService, null, null);
            var factory = new ContextMenuActionFactory(null, checkInCheckOut, null, null, null, null, null, null, null, log, null, null, null, null, null, null);
            var actionService = new ContextMenuActionService(appService, itemService, internalActionService, mountPointService, localItemService, null, permissionService, log, null, null, factory, null, messenger, null);
            var handler = new ContextMenuActionHandler(log, new Lazy<IContextMenuActionService>(() => actionService), new Lazy<IBadgeService>(() => null));
            var a = new List<MountPointPath> { new MountPointPath(Mounted(@"\Docs\a.txt")) };
            // The server's own record for a.txt, compared after each command with the drive's item
            // for the same file.
            var record = (File)server.ItemRecords["fi-a"];

            await handler.ExecuteCommand("CheckOut", a);
            Assert.Equal("me", record.FileLockInfo.Owner.Id);
            // CheckOut sets the lock both on the server record and on the item the drive holds.
            Assert.Equal("me", Held<FileSystemFile>(@"\Docs\a.txt").FileLockInfo.Owner.Id);
            await handler.ExecuteCommand("CheckIn", a);
            Assert.True(record.FileLockInfo == null && Held<FileSystemFile>(@"\Docs\a.txt").FileLockInfo == null);
            await handler.ExecuteCommand("CheckOut", a);
            await handler.ExecuteCommand("DiscardCheckOut", a);
            // DiscardCheckOut clears both lock fields on the record, FileLockInfo and LockedBy.
            Assert.True(record.FileLockInfo == null && record.LockedBy == null);

            // Another user checked the file out since the drive listed it: the server refuses, and
            // the user is told by whom.
            record.FileLockInfo = new FileLock { Owner = new User { Id = "ann", FullName = "Ann Smith" } };
            // The drive's item still shows a.txt unlocked, yet the server keeps the existing
            // owner's lock.
            await handler.ExecuteCommand("CheckOut", a);
            Assert.Equal("ann", record.FileLockInfo.Owner.Id);
            // One completion message for each successful command, in call order, then for the
            // refused check-out a single error-window message and no completion.
            var expected = new[] { nameof(CheckOutCompleteMessage), nameof(CheckInCompleteMessage), nameof(CheckOutCompleteMessage), nameof(DiscardCheckOutCompleteMessage), nameof(ShowErrorMessageWindowMessage) };
            Assert.Equal(expected, sent.Select(message => message.GetType().Name));
            // The error text is made of the file name and the lock owner's FullName.
            Assert.Equal("a.txt is checked out by Ann Smith.", ((ShowErrorMessageWindowMessage)sent.Last()).Message);
        }

        [Fact]
        public async Task UnsyncFromExplorerTakesASyncedFileBackOnline()
        {
            // SyncActionFactory is the only factory given, and it works on the shared syncService,
            // which the assertions read.
            var factory = new ContextMenuActionFactory(null, null, null, null, new SyncActionFactory(null, new Reporting(), new FileSystemNotifier(), syncService), null, null, null, null, log, null, null, null, null, null, null);
            var handler = Handler(factory, new Messenger());
            var a = new List<MountPointPath> { new MountPointPath(Mounted(@"\Docs\a.txt")) };

            Assert.Equal("SfSuccess", (string)JObject.Parse(await handler.ExecuteCommand("Sync", a))["response"]["SfResult_txt"]);
            // Sync makes a.txt exactly one sync root, marked with SyncReason.Sync.
            Assert.Equal(SyncReason.Sync, Assert.Single(syncService.SyncRoots).SyncReason);
            Assert.Equal("SfSuccess", (string)JObject.Parse(await handler.ExecuteCommand("Unsync", a))["response"]["SfResult_txt"]);
            // Unsync removes that root, leaving none.
            Assert.Empty(syncService.SyncRoots);
        }

        /// <summary>
        /// A file uploaded from Explorer into \Docs comes back byte for byte through the transfer the
        /// Download command queues for it (the command itself asks about overwriting in a WPF window
        /// before it queues); uploaded again, the folder lists it once with the new bytes, it has two
        /// versions, and opening the first version gives the first bytes.
        /// </summary>
        [Fact]
        public async Task AnUploadedFileDownloadsByteForByteAndItsEarlierVersionOpensWithItsBytes()
        {
            var messenger = new Messenger();
            var uploaded = new BlockingCollection<QueueItemCompleteMessage>();
            // Only ExternalUpload completions are collected. The Upload command returns before its
            // transfer ends, so the test waits on this collection.
            messenger.Register<QueueItemCompleteMessage>(this, message =>
            {
                if (message.Type == TransferType.ExternalUpload)
                {
                    uploaded.Add(message);
                }
            });
            // Both a downloader and an uploader run over the same server, so a file can go up and
            // come back.
            var transferer = new Transferer(new FileDownloader(new Downloader(server)), new MeldaRix.Client.Windows.Cbfs.Transfer.Services.FileUploader(server));
            // With a single worker, the queue's transfers run one at a time.
            var queue = new TransferQueue(new TransferQueueItemFactory(store), new WorkerPool<TransferQueueItemTask, TransferStatus>(log, "[TQ]", new[] { new TransferWorker(transferer) }, null), messenger, userConnection, new TransferConfig(1, 0), log);
            var picker = new Picker();
            // Upload asks Picker for the files to send, and Picker answers with picker.Picked.
            var transfers = new TransferActionFactory(new PermissionService(identityService, server), null, null, new Reporting(), internalActionService, queue, messenger, new Dispatcher(), mountPointService, itemService, log, null, null, picker, null);
            var handler = Handler(new ContextMenuActionFactory(null, null, transfers, null, null, null, null, null, null, log, null, null, null, null, null, null), messenger);
            // Upload is a folder command: its one path is \Docs, the upload target.
            var docs = new List<MountPointPath> { new MountPointPath(Mounted(@"\Docs")) };
            // Real files live outside the drive root, in a sibling folder that the finally block
            // removes.
            var local = Directory.CreateDirectory(mountRoot + "-local").FullName;
            picker.Picked = Path.Combine(local, "report.bin");
            // Random GUID bytes followed by a NUL, 0xFF and CR LF. Any text decoding or newline
            // translation on the way would change these bytes, and the byte comparison would catch
            // it.
            var first = Guid.NewGuid().ToByteArray().Concat(new byte[] { 0, 255, 13, 10 }).ToArray();

            try
            {
                System.IO.File.WriteAllBytes(picker.Picked, first);
                await handler.ExecuteCommand("Upload", docs);
                // Waits up to ten seconds for the completion message and requires its status to be
                // Complete.
                Assert.True(uploaded.TryTake(out var upload, 10000) && upload.Status == TransferStatus.Complete);
                // Once the upload is done, report.bin is found in \Docs through the item service.
                var file = Held<FileSystemFile>(@"\Docs\report.bin");
                // The destination is the folder out, where the file arrives under its own name, as
                // the next line reads.
                Assert.Equal(TransferStatus.Complete, await queue.EnqueueExternalDownload(file, new MountPointPath(Path.Combine(local, "out")), file, Guid.NewGuid().ToString("D")));
                Assert.Equal(first, System.IO.File.ReadAllBytes(Path.Combine(local, "out", "report.bin")));

                System.IO.File.WriteAllText(picker.Picked, "second version");
                await handler.ExecuteCommand("Upload", docs);
                Assert.True(uploaded.TryTake(out upload, 10000) && upload.Status == TransferStatus.Complete);
                // \Docs is refreshed so that the item fetched next reflects the second upload
                // before it is downloaded.
                await internalActionService.RefreshFolderByPath(docs[0]);
                file = Held<FileSystemFile>(@"\Docs\report.bin");
                Assert.Equal(TransferStatus.Complete, await queue.EnqueueExternalDownload(file, new MountPointPath(Path.Combine(local, "new")), file, Guid.NewGuid().ToString("D")));
                Assert.Equal("second version", System.IO.File.ReadAllText(Path.Combine(local, "new", "report.bin")));

                var ioc = new SimpleIoc();
                // The version view model resolves IDownloader from the static service locator, so
                // a downloader over the same server is registered before a version is opened.
                ioc.Register<IDownloader>(() => new Downloader(server));
                CommonServiceLocator.ServiceLocator.SetLocatorProvider(() => ioc);
                var appService = new AppService(new Lazy<IMeldaRixClient>(() => server), null, null, new Lazy<IReportingService>(() => new Reporting()), new Lazy<ILogger>(() => log));
                // Settings is built over the local folder, and opened versions are then looked for
                // under its Versions folder.
                var versions = new VersionsViewModel(server.Answer(file), appService, new PermissionService(identityService, server), new CapabilityService(), messenger, new Dispatcher(), identityService, new Settings(local));
                await versions.LoadAsync();
                Assert.Equal(2, versions.ItemVersions.Count);
                // ItemVersions[1] is the earlier upload: the list puts the newest first, as the
                // byte check below confirms.
                versions.SelectedVersions.Add(versions.ItemVersions[1]);
                await versions.OpenVersionCommand.ExecuteAsync();
                // Searches every subfolder, because the test does not fix which folder under
                // Versions the version opens in; exactly one copy must be found.
                var opened = Directory.GetFiles(Path.Combine(local, "Versions"), "report.bin", SearchOption.AllDirectories);
                Assert.Equal(first, System.IO.File.ReadAllBytes(Assert.Single(opened)));
            }
            finally
            {
                // Only the local folder is removed here.
                Directory.Delete(local, true);
            }
        }

        /// <summary>
        /// Stores an item as the server's record under its id, giving it the entity URL the server
        /// derives from that id; ResolvePath finds a.txt's record through this URL.
        /// </summary>
        private void Keep(Item item)
        {
            item.url = server.Items.GetEntityUriFromId(item.Id);
            server.ItemRecords[item.Id] = item;
        }

        /// <summary>
        /// Looks an item up by drive path, with \ for the root, and blocks on the async call so
        /// that sync and async tests alike can use it.
        /// </summary>
        private T Held<T>(string path) where T : Item
        {
            return itemService.GetAsync<T>(new InternalPath(path)).GetAwaiter().GetResult();
        }

        private string Mounted(string path)
        {
            // TrimEnd drops a trailing backslash and each backslash becomes the platform
            // separator: \Docs\a.txt gives mountRoot/Docs/a.txt on Unix and mountRoot\Docs\a.txt
            // on Windows, and \ gives mountRoot itself.
            return mountRoot + path.TrimEnd('\\').Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Wires a handler over the given action factory and messenger, taking everything else from
        /// the instance's shared services.
        /// </summary>
        private ContextMenuActionHandler Handler(ContextMenuActionFactory factory, IMessenger messenger)
        {
            var appService = new AppService(new Lazy<IMeldaRixClient>(() => server), null, null, new Lazy<IReportingService>(() => new Reporting()), new Lazy<ILogger>(() => log));
            var actionService = new ContextMenuActionService(appService, itemService, internalActionService, mountPointService, localItemService, null, permissionService, log, null, null, factory, null, messenger, null);
            return new ContextMenuActionHandler(log, new Lazy<IContextMenuActionService>(() => actionService), new Lazy<IBadgeService>(() => null));
        }

        private JObject Handle(JObject request)
        {
            // The request goes through text and the answer is parsed back, as over the pipe.
            // JsonHandler gets no handler, so its action service comes from the locator.
            return JObject.Parse(new JsonHandler(request.ToString(), log, null, null, null).Run());
        }

        /// <summary>
        /// Sends the request as one NUL-terminated UTF-8 string, requires the send to succeed, and
        /// parses the single answer.
        /// </summary>
        private static JObject Ask(int extension, JObject request)
        {
            Assert.Equal(SfResult.SfSuccess, WindowsIpc.WinIpcSend(extension, Encoding.UTF8.GetBytes(request.ToString() + "\0")));
            return JObject.Parse(Receive(extension));
        }

        private static string Receive(int extension)
        {
            // Requires the receive to succeed, so a closed connection fails the test here rather
            // than returning an empty message.
            Assert.Equal(SfResult.SfSuccess, WindowsIpc.WinIpcReceiveString(extension, out var message));
            return message;
        }

        private class UserConnection : IUserConnectionService
        {
            /// <summary>
            /// Settable so the menu test can take the user offline partway through; Initialize does
            /// nothing.
            /// </summary>
            public bool IsUserConnected { get; set; }

            public void Initialize()
            {
            }
        }

        private class AutoConflictResolution : IAutoConflictResolutionService
        {
            /// <summary>
            /// Holds whatever resolution type the handler sets, so the test can read it back;
            /// TryResolve resolves no upload.
            /// </summary>
            public FileConflictResolutionType ConfliguredResolutionType { get; set; }

            public bool TryResolve(UploadFile uploadFile) => false;
        }

        /// <summary>
        /// The file picker: it picks the path set.
        /// </summary>
        private class Picker : IFilesSelectHelper
        {
            public string Picked { get; set; }

            /// <summary>
            /// Always succeeds with the single path in Picked, whatever the filter.
            /// </summary>
            public bool TryGetFilesSelection(string filter, out IEnumerable<string> files)
            {
                files = new[] { Picked };
                return true;
            }

            /// <summary>
            /// Throws, so a test fails at once if an action picks a single file through this call
            /// instead.
            /// </summary>
            public bool TryGetFileSelection(string filter, out string file) => throw new NotSupportedException();
        }

        /// <summary>
        /// Records each action called, with the file names of its paths ("all" for the whole list).
        /// </summary>
        private class RecordedActions : IContextMenuActionService
        {
            public List<string> Calls { get; } = new List<string>();

            /// <summary>
            /// The dispatch test never asks for the menu or for a path resolution, so these two
            /// calls throw.
            /// </summary>
            public Task<ContextMenuAction> GetAllowedActions(IEnumerable<MountPointPath> filePaths) => throw new NotSupportedException();
            public Task RefreshContent(IEnumerable<MountPointPath> localPaths) => Record(nameof(RefreshContent), localPaths);
            public Task OpenInMeldaRix(MountPointPath localPath) => Record(nameof(OpenInMeldaRix), localPath);
            public Task ShareEmail(IEnumerable<MountPointPath> localPaths) => Record(nameof(ShareEmail), localPaths);
            public Task ShareLink(IEnumerable<MountPointPath> localPaths) => Record(nameof(ShareLink), localPaths);
            public Task ShareWithEmailApp(IEnumerable<MountPointPath> localPaths) => Record(nameof(ShareWithEmailApp), localPaths);
            public Task InitiateWorkflow(MountPointPath localPath) => Record(nameof(InitiateWorkflow), localPath);
            public Task RequestEmail(MountPointPath folderPath) => Record(nameof(RequestEmail), folderPath);
            public Task RequestLink(MountPointPath folderPath) => Record(nameof(RequestLink), folderPath);
            public Task RequestWithEmailApp(MountPointPath folderPath) => Record(nameof(RequestWithEmailApp), folderPath);
            public Task AddPeopleToFolder(MountPointPath folderPath) => Record(nameof(AddPeopleToFolder), folderPath);
            public Task ManageFolderPermissions(MountPointPath folderPath) => Record(nameof(ManageFolderPermissions), folderPath);
            public Task ViewDetails(MountPointPath localPath) => Record(nameof(ViewDetails), localPath);
            public Task AddFavorite(MountPointPath localPath) => Record(nameof(AddFavorite), localPath);
            public Task RemoveFavorite(MountPointPath localPath) => Record(nameof(RemoveFavorite), localPath);
            public Task CheckOut(MountPointPath localPath) => Record(nameof(CheckOut), localPath);
            public Task CheckIn(MountPointPath localPath) => Record(nameof(CheckIn), localPath);
            public void ConnectorSignIn(MountPointPath folderPath) => Record(nameof(ConnectorSignIn), folderPath);
            public Task Download(IEnumerable<MountPointPath> localPaths) => Record(nameof(Download), localPaths);
            public Task Upload(MountPointPath folderPath) => Record(nameof(Upload), folderPath);
            public Task DiscardCheckOut(MountPointPath localPath) => Record(nameof(DiscardCheckOut), localPath);
            public Task Sync(IEnumerable<MountPointPath> localPaths) => Record(nameof(Sync), localPaths);
            public Task Unsync(IEnumerable<MountPointPath> localPaths) => Record(nameof(Unsync), localPaths);
            public Task OpenOriginalLocation(MountPointPath localPath) => Record(nameof(OpenOriginalLocation), localPath);
            public Task Resolve(IEnumerable<MountPointPath> localPaths) => Record(nameof(Resolve), localPaths);
            public string ResolvePath(Uri uri) => throw new NotSupportedException();

            /// <summary>
            /// Records the action with the path's file name, so a.txt or b.txt tells which of the
            /// two paths was passed.
            /// </summary>
            private Task Record(string action, MountPointPath path)
            {
                Calls.Add(action + " " + Path.GetFileName(path.ToString()));
                return Task.CompletedTask;
            }

            private Task Record(string action, IEnumerable<MountPointPath> paths)
            {
                // Two paths, the whole list in the test, are recorded as all; any other count
                // joins the paths themselves. Download over a.txt and b.txt records Download all.
                Calls.Add(action + (paths.Count() == 2 ? " all" : " " + string.Join(",", paths)));
                return Task.CompletedTask;
            }
        }
    }
}
