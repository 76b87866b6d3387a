// Stand-in for the product's remote actions (changes made on the drive, applied on the server): MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO.Abstractions;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.ViewModels.Enums;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;
using MeldaRix.Client.Windows.Cbfs.Content;
using MeldaRix.Client.Windows.Cbfs.Database;
using MeldaRix.Client.Windows.Cbfs.Enums;
using MeldaRix.Client.Windows.Cbfs.Transfer.Worker;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions
{
    public class ConflictedActionCollectionChangedEventArgs : EventArgs
    {
        public ConflictedActionCollectionChangedEventArgs(ImmutableArray<IRemoteAction> added, ImmutableArray<IRemoteAction> removed)
        {
            Added = added;
            Removed = removed;
        }

        public ImmutableArray<IRemoteAction> Added { get; }

        public ImmutableArray<IRemoteAction> Removed { get; }
    }

    /// <summary>
    /// A file written on the drive that has to be uploaded.
    /// </summary>
    public class UploadFile : RemoteActionBase
    {
        public UploadFile(LocalId id, InternalPath path)
            : base(id, path)
        {
        }

        public override ItemType GetItemType()
        {
            return ItemType.File;
        }

        public override string ToString()
        {
            return $"Upload {Path}";
        }
    }

    /// <summary>
    /// A folder made on the drive that has to be created on the server.
    /// </summary>
    public class CreateFolder : RemoteActionBase
    {
        public CreateFolder(LocalId id, InternalPath path)
            : base(id, path)
        {
        }

        public override ItemType GetItemType()
        {
            return ItemType.Folder;
        }

        public override string ToString()
        {
            return $"Create folder {Path}";
        }
    }

    /// <summary>
    /// The remote actions waiting to run. Nothing writes to the drive here, so none waits.
    /// </summary>
    public class ForestActionQueue : IRemoteActionQueue
    {
        public event EventHandler<QueueState> StateChanged;

        public event EventHandler<int> ActionCountChanged;

        public QueueState State => QueueState.None;
    }

    public interface IRemoteActionScheduler
    {
    }

    public class ForestActionScheduler : IRemoteActionScheduler
    {
    }

    public interface IEvictionActionQueue
    {
    }

    public class EvictionActionQueue : IEvictionActionQueue
    {
    }

    /// <summary>
    /// The remote actions that failed for good. No remote action runs here, so none has failed.
    /// </summary>
    public class FailedActionService : IFailedActionService
    {
        public event EventHandler FailedActionsChanged;

        public IReadOnlyCollection<FailedAction> GetFailedActions()
        {
            return new FailedAction[0];
        }
    }

    public class RemoteActionResult
    {
    }

    public class RemoteActionWorker : IWorker<IRemoteAction, RemoteActionResult>
    {
        public Task<RemoteActionResult> Work(IRemoteAction task)
        {
            return Task.FromResult(new RemoteActionResult());
        }
    }

    public interface IRemoteActionsConfig
    {
        int MaxInProgressActions { get; }
    }

    public class RemoteActionsConfig : IRemoteActionsConfig
    {
        public int MaxInProgressActions => 4;
    }

    public interface IActionConfig
    {
    }

    public class ActionConfig : IActionConfig
    {
    }

    public interface IRemoteActionStore
    {
    }

    public class RemoteActionStore : IRemoteActionStore
    {
    }

    public interface IRemoteActionFactory
    {
    }

    public class RemoteActionFactory : IRemoteActionFactory
    {
    }

    public interface IPendingActionService
    {
    }

    public class RemoteActionService : IPendingActionService
    {
    }

    public class PendingActionDatabase : BaseDatabase, IPendingActionDatabase
    {
        public PendingActionDatabase(IFileSystem fileSystem) : base(fileSystem)
        {
        }

        public override string Name => "pendingactions.db";
    }

    /// <summary>
    /// What the drive engine does when a session ends: the drive is unloaded and the user's
    /// databases closed, so the next session mounts the drive afresh on databases of its user, and
    /// a reset, a logout that clears the cache or a remote wipe also deletes the cached file
    /// content and the user's databases.
    /// </summary>
    public class LogoutActionFactory : ILogoutActionFactory
    {
        private readonly IFilesystemProvider filesystemProvider;
        private readonly IFileContentService fileContentService;
        private readonly IDatabaseManager databaseManager;

        public LogoutActionFactory(IFilesystemProvider filesystemProvider, IFileContentService fileContentService, IDatabaseManager databaseManager)
        {
            this.filesystemProvider = filesystemProvider;
            this.fileContentService = fileContentService;
            this.databaseManager = databaseManager;
        }

        public ILogoutAction GetLogoutAction(LogoutReason logoutReason)
        {
            var clearCache = logoutReason.RequiresAppRestart() || logoutReason == LogoutReason.RemoteWipe;
            return new LogoutAction(this, clearCache);
        }

        private class LogoutAction : ILogoutAction
        {
            private readonly LogoutActionFactory factory;
            private readonly bool clearCache;

            public LogoutAction(LogoutActionFactory factory, bool clearCache)
            {
                this.factory = factory;
                this.clearCache = clearCache;
            }

            public async Task ExecuteAsync()
            {
                await factory.filesystemProvider.UnloadAsync(FileSystemUnloadMode.PreserveDiskCache);
                await factory.databaseManager.UninitializeCurrentUserDatabases();
                if (clearCache)
                {
                    factory.fileContentService.ClearDisposable();
                    await factory.databaseManager.DeleteDatabases();
                }
            }
        }
    }

    public interface IAccessControlActions
    {
    }

    public class AccessControlActions : IAccessControlActions
    {
    }

    public interface ICheckInActions
    {
    }

    public class CheckInActions : ICheckInActions
    {
    }

    public interface IPersonalCloudActions
    {
    }

    public class PersonalCloudActions : IPersonalCloudActions
    {
    }

    public interface IRightSignatureActions
    {
    }

    public class RightSignatureActions : IRightSignatureActions
    {
    }

    /// <summary>
    /// Changes the server keeps for items: the stand-in server's records, changed as the server
    /// would change them, and copies of them answered.
    /// </summary>
    internal static class ServerRecords
    {
        public static InternalMeldaRixClient Server(IMeldaRixClient client)
        {
            return client as InternalMeldaRixClient ?? throw new NotSupportedException("The client is not the in-memory server.");
        }

        public static Item Find(InternalMeldaRixClient server, Item item)
        {
            var id = item?.Id ?? InternalMeldaRixClient.IdFromUri(item?.url);
            if (id == null || !server.ItemRecords.TryGetValue(id, out var record))
            {
                throw new ODataException(HttpStatusCode.NotFound, $"Item {id} not found.", ExceptionReason.NotFound);
            }

            return record;
        }

        /// <summary>
        /// The items whose parent is the folder; the favorites folder holds the items marked as
        /// favorites. Of a file's versions only the newest is listed.
        /// </summary>
        public static IReadOnlyList<Item> GetChildren(InternalMeldaRixClient server, Item folder)
        {
            var record = Find(server, folder);
            var children = string.Equals(record.Id, "favorites", StringComparison.OrdinalIgnoreCase)
                ? server.ItemRecords.Values.Where(item => item.Favorite != null)
                : server.ItemRecords.Values.Where(item => string.Equals(item.Parent?.Id, record.Id, StringComparison.OrdinalIgnoreCase));
            return children
                .GroupBy(item => item.StreamID ?? item.Id, StringComparer.OrdinalIgnoreCase)
                .Select(versions => versions.OrderByDescending(item => item.CreationDate ?? DateTime.MinValue).First())
                .ToList();
        }

        public static bool Allows(Item item, Item parent, ItemAction actions)
        {
            var info = item?.Info ?? parent?.Info;
            return info != null && (info.Actions & actions) == actions;
        }
    }

    public class ItemActions : IItemActions
    {
        private readonly IMeldaRixClient client;

        public ItemActions(IMeldaRixClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// The item's page in the web app of the user's account.
        /// </summary>
        public async Task<ActionResult<Redirection>> GetWebAppLinkAsync(Item item)
        {
            try
            {
                var webApp = await client.Users.WebAppLink().ExecuteAsync();
                return new ActionResult<Redirection>(new Redirection { Uri = new Uri(webApp.Uri, "items/" + item.Id) });
            }
            catch (Exception e)
            {
                return new ActionResult<Redirection>(e);
            }
        }

        /// <summary>
        /// Each item gets a copy with a new id in the destination folder.
        /// </summary>
        public Task<ActionResult<IEnumerable<Item>>> CopyItemsAsync(IEnumerable<Item> items, Folder destination, bool allowAsyncOperation)
        {
            try
            {
                var server = ServerRecords.Server(client);
                var destinationRecord = (Folder)ServerRecords.Find(server, destination);
                var copies = new List<Item>();
                foreach (var item in items)
                {
                    var copy = server.Answer(ServerRecords.Find(server, item));
                    copy.Id = Guid.NewGuid().ToString("N");
                    copy.url = server.Items.GetEntityUriFromId(copy.Id);
                    copy.Parent = destinationRecord;
                    server.ItemRecords[copy.Id] = copy;
                    copies.Add(server.Answer(copy));
                }

                return Task.FromResult(new ActionResult<IEnumerable<Item>>(copies));
            }
            catch (Exception e)
            {
                return Task.FromResult(new ActionResult<IEnumerable<Item>>(e));
            }
        }

        public Task<ActionResult<Item>> EditNotesAsync(Item item, string notes)
        {
            try
            {
                var server = ServerRecords.Server(client);
                var record = ServerRecords.Find(server, item);
                record.Description = notes;
                return Task.FromResult(new ActionResult<Item>(server.Answer(record)));
            }
            catch (Exception e)
            {
                return Task.FromResult(new ActionResult<Item>(e));
            }
        }
    }

    public class FolderActions : IFolderActions
    {
        private readonly IMeldaRixClient client;

        public FolderActions(IMeldaRixClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Items on the MeldaRix servers that the user may view, download and send can be shared.
        /// </summary>
        public bool CanShare(IDictionary<CapabilityName, Capability> capabilities, Folder parent, IEnumerable<Item> items, ShareMode shareMode)
        {
            var list = items?.ToList();
            return list != null && list.Count > 0
                && list.All(item => !CoreUtils.IsConnectorItem(item) && ServerRecords.Allows(item, parent, ItemAction.CanView | ItemAction.CanDownload | ItemAction.CanSend));
        }

        public Task<ActionResult<IEnumerable<Item>>> DeleteChildItemsAsync(Folder parent, IEnumerable<Item> items, bool deletePermanently, IDictionary<CapabilityName, Capability> capabilities)
        {
            try
            {
                var server = ServerRecords.Server(client);
                var deleted = new List<Item>();
                foreach (var item in items)
                {
                    var record = ServerRecords.Find(server, item);
                    if (!ServerRecords.Allows(parent, null, ItemAction.CanDeleteChildItems) && !ServerRecords.Allows(record, null, ItemAction.CanDeleteCurrentItem))
                    {
                        throw new UnauthorizedAccessException($"Not allowed to delete {record.Name}.");
                    }

                    server.ItemRecords.Remove(record.Id);

                    deleted.Add(server.Answer(record));
                }

                return Task.FromResult(new ActionResult<IEnumerable<Item>>(deleted));
            }
            catch (Exception e)
            {
                return Task.FromResult(new ActionResult<IEnumerable<Item>>(e));
            }
        }

        /// <summary>
        /// An item becomes a favorite, listed in the favorites folder, or stops being one.
        /// </summary>
        public Task<ActionResult<Item>> ToggleFavoriteAsync(Item item)
        {
            try
            {
                var server = ServerRecords.Server(client);
                var record = ServerRecords.Find(server, item);
                record.Favorite = record.Favorite == null
                    ? new Favorite { Id = record.Id, url = server.EntityUri("Favorites", record.Id) }
                    : null;
                return Task.FromResult(new ActionResult<Item>(server.Answer(record)));
            }
            catch (Exception e)
            {
                return Task.FromResult(new ActionResult<Item>(e));
            }
        }
    }

    public class WorkflowActions : IWorkflowActions
    {
        private readonly IMeldaRixClient client;

        public WorkflowActions(IMeldaRixClient client)
        {
            this.client = client;
        }

        public bool CanCreateWorkflow(IDictionary<CapabilityName, Capability> capabilities, Item item, Folder parent)
        {
            return item is File && !CoreUtils.IsConnectorItem(item) && ServerRecords.Allows(item, parent, ItemAction.CanView | ItemAction.CanSend);
        }

        /// <summary>
        /// Records the workflow on the file and answers it with its page in the web app.
        /// </summary>
        public async Task<ActionResult<Tuple<Workflow, Uri>>> CreateWorkflowAsync<TParticipant>(WorkflowType workflowType, File file, IList<TParticipant> participants, DateTime due, string message, bool restartOnNewVersion)
        {
            try
            {
                var server = ServerRecords.Server(client);
                var record = ServerRecords.Find(server, file);
                var workflow = new Workflow
                {
                    Id = "wf" + Guid.NewGuid().ToString("N"),
                    WorkflowType = workflowType,
                    Status = WorkflowStatus.InProgress,
                    Due = due,
                    LastStatusUpdate = DateTime.UtcNow,
                    Message = message,
                    Item = record,
                    Creator = server.CurrentUser,
                    // The participants come as (Contact, WorkflowRole) pairs.
                    Participants = participants.OfType<ValueTuple<Contact, WorkflowRole>>().Select(participant => (Principal)participant.Item1).ToList()
                };
                workflow.url = server.EntityUri("Workflows", workflow.Id);
                server.WorkflowRecords[workflow.Id] = workflow;
                var link = await server.Workflows.GetLink(workflow.url).ExecuteAsync();
                return new ActionResult<Tuple<Workflow, Uri>>(Tuple.Create(server.Answer(workflow), new Uri(link.Link)));
            }
            catch (Exception e)
            {
                return new ActionResult<Tuple<Workflow, Uri>>(e);
            }
        }
    }
}
