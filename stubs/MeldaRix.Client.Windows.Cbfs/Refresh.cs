// Stand-in for the product's folder refresh pipeline: MeldaRix.Client.Windows.Cbfs.Refresh.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Local.Items;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Refresh
{
    public interface ILockedFolderFactory
    {
    }

    public class LockedFolderFactory : ILockedFolderFactory
    {
    }

    /// <summary>
    /// Lists folders of the drive from the server into the local item store.
    /// </summary>
    public interface IFolderRefresher
    {
        /// <summary>
        /// Puts the server's top folder at the drive's root unless a root is already held.
        /// </summary>
        Task<bool> EnsureRootAsync();

        /// <summary>
        /// Lists the folder at the path again; false when no folder stands there or the server
        /// does not know it.
        /// </summary>
        Task<bool> RefreshAsync(InternalPath folderPath);
    }

    public class FolderRefresher : IFolderRefresher
    {
        private readonly ILocalItemStore store;
        private readonly IMeldaRixClient client;
        private readonly IRemoteItemService remoteItemService;

        public FolderRefresher(ILocalItemStore store, IMeldaRixClient client, IRemoteItemService remoteItemService)
        {
            this.store = store;
            this.client = client;
            this.remoteItemService = remoteItemService;
        }

        public Task<bool> EnsureRootAsync()
        {
            if (store.Get(InternalPath.Root) != null)
            {
                return Task.FromResult(true);
            }

            Folder top;
            try
            {
                top = remoteItemService.GetTop();
            }
            catch (ODataException)
            {
                return Task.FromResult(false);
            }

            if (top == null)
            {
                return Task.FromResult(false);
            }

            store.Put(DriveItems.RootFromRemote(top));
            return Task.FromResult(true);
        }

        public Task<bool> RefreshAsync(InternalPath folderPath)
        {
            if (!(store.Get(folderPath) is FileSystemFolder folder))
            {
                return Task.FromResult(false);
            }

            IEnumerable<Item> remoteChildren;
            try
            {
                remoteChildren = ServerRecords.GetChildren(ServerRecords.Server(client), folder);
            }
            catch (ODataException)
            {
                return Task.FromResult(false);
            }

            var children = remoteChildren
                .Select(child => DriveItems.FromRemote(child, folderPath, folder))
                .Where(child => child != null)
                .ToList();
            store.SetChildren(folderPath, children);
            return Task.FromResult(true);
        }
    }

    public interface IRefreshExecutionFactory
    {
    }

    public class RefreshExecutionFactory : IRefreshExecutionFactory
    {
    }

    public interface IRefreshQueueFactory
    {
    }

    public class RefreshQueueFactory : IRefreshQueueFactory
    {
    }

    public interface IRefreshDecider
    {
    }

    public class RefreshDecider : IRefreshDecider
    {
    }
}
