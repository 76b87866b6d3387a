// Stand-in for the product's client core library: the item, folder and workflow actions (MeldaRix.Client.Core.Actions).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.ViewModels.Enums;

namespace MeldaRix.Client.Core.Actions
{
    /// <summary>
    /// The outcome of an action: its result, or the exception that stopped it.
    /// </summary>
    public class ActionResult<T>
    {
        public ActionResult(T result, bool isAsyncOperation = false)
        {
            Result = result;
            IsAsyncOperation = isAsyncOperation;
            Success = true;
        }

        public ActionResult(Exception exception)
        {
            Exception = exception;
            Success = false;
        }

        public T Result { get; }

        public Exception Exception { get; }

        public bool Success { get; }

        /// <summary>
        /// The server accepted the action and completes it later.
        /// </summary>
        public bool IsAsyncOperation { get; }
    }

    public interface IItemActions
    {
        Task<ActionResult<Redirection>> GetWebAppLinkAsync(Item item);

        Task<ActionResult<IEnumerable<Item>>> CopyItemsAsync(IEnumerable<Item> items, Folder destination, bool allowAsyncOperation);

        Task<ActionResult<Item>> EditNotesAsync(Item item, string notes);
    }

    public interface IFolderActions
    {
        bool CanShare(IDictionary<CapabilityName, Capability> capabilities, Folder parent, IEnumerable<Item> items, ShareMode shareMode);

        Task<ActionResult<IEnumerable<Item>>> DeleteChildItemsAsync(Folder parent, IEnumerable<Item> items, bool deletePermanently, IDictionary<CapabilityName, Capability> capabilities);

        Task<ActionResult<Item>> ToggleFavoriteAsync(Item item);
    }

    public interface IWorkflowActions
    {
        bool CanCreateWorkflow(IDictionary<CapabilityName, Capability> capabilities, Item item, Folder parent);

        Task<ActionResult<Tuple<Workflow, Uri>>> CreateWorkflowAsync<TParticipant>(WorkflowType workflowType, File file, IList<TParticipant> participants, DateTime due, string message, bool restartOnNewVersion);
    }

    public interface IActionService
    {
        IItemActions ItemActions { get; }

        IFolderActions FolderActions { get; }

        IWorkflowActions WorkflowActions { get; }
    }

    public class ActionService : IActionService
    {
        public ActionService(IItemActions itemActions, IFolderActions folderActions, IWorkflowActions workflowActions)
        {
            ItemActions = itemActions;
            FolderActions = folderActions;
            WorkflowActions = workflowActions;
        }

        public IItemActions ItemActions { get; }

        public IFolderActions FolderActions { get; }

        public IWorkflowActions WorkflowActions { get; }
    }

    public class ItemBreadcrumb : BreadcrumbBase
    {
        public static readonly ItemBreadcrumb GetWebAppLink = Create<ItemBreadcrumb>("Item.GetWebAppLink");

        public static readonly ItemBreadcrumb ViewVersions = Create<ItemBreadcrumb>("Item.ViewVersions");
    }

    public enum DashboardView
    {
        Initiated,
        Shared
    }
}
