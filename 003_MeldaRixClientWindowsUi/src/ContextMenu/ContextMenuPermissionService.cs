/*
 * Works out which context menu actions to offer for a selection of items and returns them as one
 * combined ContextMenuAction flag value. GetAllowedActions first stops early in four cases: an
 * empty selection, a user who is not connected, an item with a recorded conflict, and an item not
 * yet present remotely. It then finds the selection's shared parent folder and picks a builder for
 * all folders, all files or a mix. Each builder ORs in flags from permission checks, per-path sync
 * rules and feature-flag-driven share actions, and adds single-item actions only when exactly one
 * item is selected. The blacklist mask is applied last.
 */
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.FeatureFlags.Inputs;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
  /// <summary>
  /// The constructor only stores its dependencies in readonly fields, so every decision is made
  /// fresh on each call and no selection state is kept between calls.
  /// </summary>
  public class ContextMenuPermissionService : IContextMenuPermissionService
  {
    private readonly IPermissionService permissionService;
    private readonly IPathHelper pathHelper;
    private readonly ISyncActions syncActions;
    private readonly ILocalItemService localItemService;
    private readonly IContextMenuActionBlacklist actionBlacklist;
    private readonly IUserConnectionService userConnectionService;
    private readonly IConflictDetectionService conflictDetectionService;
    private readonly IReadOnlyFlagRegistry<string> flagRegistry;

    public ContextMenuPermissionService(
      IPermissionService permissionService,
      IPathHelper pathHelper,
      ISyncActions syncActions,
      ILocalItemService localItemService,
      IContextMenuActionBlacklist actionBlacklist,
      IUserConnectionService userConnectionService,
      IConflictDetectionService conflictDetectionService,
      IReadOnlyFlagRegistry<string> flagRegistry)
    {
      this.permissionService = permissionService;
      this.pathHelper = pathHelper;
      this.syncActions = syncActions;
      this.localItemService = localItemService;
      this.actionBlacklist = actionBlacklist;
      this.userConnectionService = userConnectionService;
      this.conflictDetectionService = conflictDetectionService;
      this.flagRegistry = flagRegistry;
    }

    public async Task<ContextMenuAction> GetAllowedActions(List<Item> items)
    {
      // A null or empty list, or a disconnected user, gets Unspecified, which is also the value
      // each builder starts from before ORing in flags.
      if (items.IsNullOrEmpty() || !userConnectionService.IsUserConnected)
      {
        return ContextMenuAction.Unspecified;
      }

      // Conflicts outrank every other rule. One conflicted item gets only Resolve, and a
      // multi-item selection that contains a conflict gets Unspecified. Every item is expected to
      // implement IFileSystemItem, because the check casts each item to it.
      if (IsAnyItemInErrorState(items))
      {
        if (items.Count == 1)
        {
          return ContextMenuAction.Resolve;
        }

        return ContextMenuAction.Unspecified;
      }

      // Some item doesn't exist in remote drive yet. Blocking menu opening till all items upload to remote.
      if (items.Any(item => !(item as IFileSystemItem).ExistsInRemote))
      {
        return ContextMenuAction.Unspecified;
      }

      ContextMenuAction actions;
      // Parent is null when the selection includes the "top" item or when the items have different
      // parents. With a null parent the builders below add nothing, except that a folder selection
      // containing the top item still gets RefreshContent.
      Folder parent = GetParentForItems(items);

      if (items.All(i => i is FileSystemFolder))
      {
        actions = await GetActionsForFolders(items, parent);
      }
      else if (items.All(i => i is FileSystemFile))
      {
        actions = await GetActionsForFiles(items, parent);
      }
      else
      {
        actions = await GetActionsForFilesAndFolders(items, parent);
      }

      // AND NOT means the blacklist can only remove flags, never add them. For example,
      // Download|Upload with Upload blacklisted leaves Download.
      actions &= ~actionBlacklist.GetBlacklistedActions(items.Cast<IFileSystemItem>().ToList());

      return actions;
    }

    public Task<ContextMenuAction> GetAllowedActions(Item item)
    {
      // Wraps the item in a one-element list, so single items go through the same checks as
      // selections.
      return GetAllowedActions(new List<Item> { item });
    }

    private Folder GetParentForItems(List<Item> items)
    {
      if (items.Any(i => i.Id == "top"))
      {
        return null;
      }

      // Parent ids are compared case-insensitively, so parents with ids "A1" and "a1" count as the
      // same folder. If every item has no parent, all ids are null and match, and the method
      // returns null.
      string parentId = items[0].Parent?.Id;

      if (!items.All(i => string.Equals(i.Parent?.Id, parentId, System.StringComparison.OrdinalIgnoreCase)))
      {
        // All items do not belong to same folder. This is an unexpected scenario, so provide Unspecified action.
        return null;
      }

      // The first item's parent stands for the whole selection and is expected to be a Folder.
      return (Folder)items[0].Parent;
    }

    private async Task<ContextMenuAction> GetActionsForFolders(List<Item> items, Folder parent)
    {
      ContextMenuAction actions = ContextMenuAction.Unspecified;

      // If any selected folder is the top item, the result is only RefreshContent, whatever the
      // other folders are.
      if (items.Any(i => i.IsTop()))
      {
        return ContextMenuAction.RefreshContent;
      }

      // Unlike the file builders, this one also requires the parent to have a non-empty id.
      if (parent != null && !string.IsNullOrEmpty(parent.Id) && items.Count > 0)
      {
        // Folders directly under "top" get no share or email-app share actions, and this flag also
        // limits what GetActionsForFolder adds.
        bool parentIsRoot = parent.Id == "top";

        if (!parentIsRoot)
        {
          actions |= await GetShareActions(items, parent);

          if (await permissionService.CanShareWithEmailAppAsync(items, parent))
          {
            actions |= GetShareWithEmailAppAction();
          }
        }

        if (permissionService.CanDownload(items, parent))
        {
          actions |= ContextMenuAction.Download;
        }

        actions |= GetSyncActions(items, parent);

        if (items.Count == 1)
        {
          actions |= await GetActionsForFolder((Folder)items[0], parentIsRoot);
        }
      }

      return actions;
    }

    private async Task<ContextMenuAction> GetActionsForFolder(Folder folder, bool isParentRoot)
    {
      ContextMenuAction actions = ContextMenuAction.Unspecified;
      bool isPersonalFolder = folder.IsPersonalFolder();

      // Details and request-files actions go to folders below root level, and also to a personal
      // folder even when it sits at root level.
      if (!isParentRoot || isPersonalFolder)
      {
        if (permissionService.CanViewDetails(folder))
        {
          actions |= ContextMenuAction.ViewDetails;
        }

        if (await permissionService.CanRequestFilesEmailAsync(folder))
        {
          actions |= ContextMenuAction.RequestEmail;
        }

        if (await permissionService.CanRequestFilesLinkAsync(folder))
        {
          actions |= ContextMenuAction.RequestCopyLink;
        }

        if (await permissionService.CanRequestFilesEmailAppAsync(folder))
        {
          actions |= ContextMenuAction.RequestEmailApp;
        }
      }

      // Favorites, folder permissions, original location and crawl-sync actions are never offered
      // for root-level folders.
      if (!isParentRoot)
      {
        if (permissionService.CanManageFolderPermissions(folder))
        {
          actions |= ContextMenuAction.ManageFolderPermissions;
        }

        if (CanRemoveFavorite(folder))
        {
          actions |= ContextMenuAction.RemoveFavorite;
        }

        if (await CanAddFavorite(folder))
        {
          actions |= ContextMenuAction.Favorite;
        }

        if (await CanOpenOriginalLocation(folder))
        {
          actions |= ContextMenuAction.OpenOriginalLocation;
        }

        // The folder is cast to FileSystemFolder so its LastCrawlSyncState can supply sync flags.
        actions |= syncActions.GetAllowedActions(((FileSystemFolder)folder).LastCrawlSyncState);
      }

      // These last four checks apply at every level, including root-level folders.
      if (permissionService.CanOpenItemInWeb(folder))
      {
        actions |= ContextMenuAction.OpenInWebsite;
      }

      if (permissionService.CanSignInToConnector(folder))
      {
        actions |= ContextMenuAction.ConnectorSignIn;
      }

      if (permissionService.CanRefreshContent(folder))
      {
        actions |= ContextMenuAction.RefreshContent;
      }

      if (await permissionService.CanUpload(folder))
      {
        actions |= ContextMenuAction.Upload;
      }

      return actions;
    }

    private async Task<ContextMenuAction> GetActionsForFiles(List<Item> items, Folder parent)
    {
      ContextMenuAction actions = ContextMenuAction.Unspecified;

      // For files only a null parent blocks actions. There is no empty-id or root-level exception
      // here.
      if (parent != null && items.Count > 0)
      {
        actions |= await GetShareActions(items, parent);

        // The && stops before the async signature check when more than one file is selected.
        if (items.Count == 1 && await permissionService.CanSendForSignatureAsync(items[0], parent))
        {
          actions |= ContextMenuAction.SendForSignature;
        }

        if (await permissionService.CanShareWithEmailAppAsync(items, parent))
        {
          actions |= GetShareWithEmailAppAction();
        }

        if (permissionService.CanDownload(items, parent))
        {
          actions |= ContextMenuAction.Download;
        }

        actions |= GetSyncActions(items, parent);

        if (items.Count == 1)
        {
          // The single item is cast to the API File model for the file-level checks.
          actions |= await GetActionsForFile((MeldaRix.Api.Client.Models.File)items[0], parent);
        }
      }

      return actions;
    }

    private async Task<ContextMenuAction> GetActionsForFile(MeldaRix.Api.Client.Models.File file, Folder parent)
    {
      ContextMenuAction actions = ContextMenuAction.Unspecified;

      if (permissionService.CanViewDetails(file))
      {
        actions |= ContextMenuAction.ViewDetails;
      }

      if (permissionService.CanOpenItemInWeb(file))
      {
        actions |= ContextMenuAction.OpenInWebsite;
      }

      if (await permissionService.CanCheckOutAsync(file, parent))
      {
        actions |= ContextMenuAction.CheckOut;
      }

      if (await permissionService.CanCheckInAsync(file, parent))
      {
        actions |= ContextMenuAction.CheckIn;
      }

      if (CanRemoveFavorite(file))
      {
        actions |= ContextMenuAction.RemoveFavorite;
      }

      if (await CanAddFavorite(file))
      {
        actions |= ContextMenuAction.Favorite;
      }

      // The flag registry decides which action value the workflow check contributes.
      if (await permissionService.CanInitiateWorkflow(file, parent))
      {
        actions |= GetInitiateWorkflowAction();
      }

      // This check must come after the CheckIn check, because CanDiscardCheckOut reads the flags
      // gathered so far. Moving it earlier would let DiscardCheckOut appear alongside CheckIn.
      if (await CanDiscardCheckOut(actions, file))
      {
        actions |= ContextMenuAction.DiscardCheckOut;
      }

      if (await CanOpenOriginalLocation(file))
      {
        actions |= ContextMenuAction.OpenOriginalLocation;
      }

      return actions;
    }

    /// <summary>
    /// Mixed selections get only the selection-wide actions: share, email-app share, download and
    /// sync. They get no per-item actions.
    /// </summary>
    private async Task<ContextMenuAction> GetActionsForFilesAndFolders(List<Item> items, Folder parent)
    {
      ContextMenuAction actions = ContextMenuAction.Unspecified;

      if (parent != null && items.Count > 0)
      {
        actions |= await GetShareActions(items, parent);

        if (await permissionService.CanShareWithEmailAppAsync(items, parent))
        {
          actions |= GetShareWithEmailAppAction();
        }

        if (permissionService.CanDownload(items, parent))
        {
          actions |= ContextMenuAction.Download;
        }

        actions |= GetSyncActions(items, parent);
      }

      return actions;
    }

    private bool CanRemoveFavorite(Item item)
    {
      // Any existing favorite record makes RemoveFavorite available, with no permission check.
      return item.Favorite != null;
    }

    private async Task<bool> CanAddFavorite(Item item)
    {
      // Connector roots and items that are already favorites are rejected before the async
      // permission call, so that call is skipped for them.
      if (item is Folder folder && folder.IsConnectorRoot())
      {
        return false;
      }

      if (item.Favorite != null)
      {
        return false;
      }

      return await permissionService.CanToggleFavorites(item);
    }

    private async Task<bool> CanDiscardCheckOut(ContextMenuAction currentAllowedActions, MeldaRix.Api.Client.Models.File file)
    {
      // A file that can be checked in is never also offered DiscardCheckOut.
      if ((currentAllowedActions & ContextMenuAction.CheckIn) != 0)
      {
        return false;
      }

      return await permissionService.CanDiscardCheckOutAsync(file);
    }

    private ContextMenuAction GetSyncActions(List<Item> items, Folder parent)
    {
      if (items.IsNullOrEmpty() || !permissionService.CanSync(items, parent))
      {
        return ContextMenuAction.Unspecified;
      }

      ContextMenuAction actions = ContextMenuAction.Unspecified;

      // The result is the union of the sync rules matched by each item's local path, and items
      // with no rule add nothing. For example, one item's rule allowing X and another's allowing Y
      // gives X|Y.
      foreach (Item i in items)
      {
        if (i is IFileSystemItem fsItem && localItemService.TryGetPathSyncRule(fsItem.LocalPath, out PathSyncRule pathSyncRule))
        {
          actions |= syncActions.GetAllowedActions(pathSyncRule);
        }
      }

      return actions;
    }

    private async Task<bool> CanOpenOriginalLocation(Item item)
    {
      // Files qualify when their local path is rooted in favorites. Folders must also not be
      // connector items. Any other item type returns false.
      switch (item)
      {
        case FileSystemFile fileSystemFile:
          return await pathHelper.IsPathRootedInFavorites(fileSystemFile.LocalPath);

        case FileSystemFolder folder:
          return !CoreUtils.IsConnectorItem(folder) && await pathHelper.IsPathRootedInFavorites(folder.LocalPath);
      }

      return false;
    }

    private bool IsAnyItemInErrorState(IEnumerable<Item> items)
    {
      return items.Any(item => IsItemInErrorState(item));
    }

    private bool IsItemInErrorState(Item item)
    {
      IFileSystemItem fileSystemItem = (IFileSystemItem)item;

      // Conflicts are looked up by LocalId. Only whether a conflict exists matters, so the
      // conflicted action itself is discarded.
      return conflictDetectionService.TryGetConflictedAction(fileSystemItem.LocalId, out _);
    }

    private async Task<ContextMenuAction> GetShareActions(List<Item> items, Folder parent)
    {
      // Share flags come from the "unified-share-context-menu-actions" feature flag. It receives
      // the permission service, the items and the parent, and its implementation decides which
      // flags result.
      ShareUIContextActionParams shareContextMenuParams = new ShareUIContextActionParams(permissionService, items, parent);

      return await flagRegistry
          .Get<AsyncFeatureFlag<ShareUIContextActionParams, ContextMenuAction>>("unified-share-context-menu-actions")
          .ExecuteAsync(shareContextMenuParams);
    }

    private ContextMenuAction GetShareWithEmailAppAction()
    {
      return flagRegistry
          .Get<FeatureFlag<ContextMenuAction>>("share-with-email-app-context-menu-action")
          .Execute();
    }

    private ContextMenuAction GetInitiateWorkflowAction()
    {
      return flagRegistry
          .Get<FeatureFlag<ContextMenuAction>>("initiate-workflow-context-menu-action")
          .Execute();
    }
  }
}
