/*
 * Turns a remote item into a local path under the connector it belongs to. Build asks
 * GetBreadcrumbs for the item's ancestors below the connector root, in top-down order. It then
 * asks GetConnectorRootPath for that root's local path, which the item searcher finds by child id,
 * by id or by provider group, depending on the provider. The root path, the ancestor names and the
 * item name are joined with Path.Combine. Each kind of provider trims a different number of
 * leading ancestors, and a failed root lookup throws a general Exception naming the provider or
 * id.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class ConnectorPathBuilder : IConnectorPathBuilder
    {
        private readonly IRemoteItemService remoteItemService;
        private readonly IItemSearcher itemSearcher;

        public ConnectorPathBuilder(IRemoteItemService remoteItemService, IItemSearcher itemSearcher)
        {
            this.remoteItemService = remoteItemService;
            this.itemSearcher = itemSearcher;
        }

        /// <summary>
        /// The first remaining ancestor identifies the connector root and is also the first path
        /// segment; with no ancestors, the item itself is used. Example: root R, ancestors A and B,
        /// item f gives R\A\B\f. With no ancestors, Path.Combine skips the empty middle part and
        /// gives R\f.
        /// </summary>
        public async Task<InternalPath> Build(Item item)
        {
            var breadcrumbs = await GetBreadcrumbs(item);

            var connectorRootPath = breadcrumbs.Any()
                ? await GetConnectorRootPath(breadcrumbs.First())
                : await GetConnectorRootPath(item);
            var itemPathFromConnectorRoot = Path.Combine(breadcrumbs.Select(i => i.Name).ToArray());

            var fullPath = Path.Combine(connectorRootPath, itemPathFromConnectorRoot, item.Name);
            return new InternalPath(fullPath);
        }

        /// <summary>
        /// Returns the ancestors ordered from the top down. Providers with breadcrumb support give
        /// this list directly, minus its first two entries.
        /// </summary>
        private async Task<IEnumerable<Item>> GetBreadcrumbs(Item item)
        {
            var provider = CoreUtils.GetProvider(item);
            if (IsBreadcrumbsSupportedByProvider(provider))
            {
                var breadcrumbs = await remoteItemService.GetBreadcrumbs(item);
                // Remove the cloud connector root and the virtual connector root
                return breadcrumbs.Skip(2);
            }

            var itemStack = new Stack<Item>();

            // Climbs parents until one is null or has a null Id. Pushing each one onto a stack
            // means enumeration yields the topmost ancestor first, and Pop removes from that top
            // end.
            var currentItem = await remoteItemService.GetParent(item.url);
            while (currentItem?.Id != null)
            {
                itemStack.Push(currentItem);
                currentItem = await remoteItemService.GetParent(currentItem.url);
            }

            itemStack = RemoveNonPathSegments(itemStack, provider);

            // Network share connectors drop one more top ancestor after the provider-specific
            // trimming.
            if (Providers.IsNetworkShareConnector(provider))
            {
                itemStack.Pop();
            }

            return itemStack;
        }

        /// <summary>
        /// The item is the first breadcrumb, or the original item when there are none, and its own
        /// provider chooses the lookup.
        /// </summary>
        private async Task<string> GetConnectorRootPath(Item rootConnectorItem)
        {
            var provider = CoreUtils.GetProvider(rootConnectorItem);

            if (IsBreadcrumbsSupportedByProvider(provider) || Providers.IsSharePointConnector(provider))
            {
                return await GetConnectorRootPathByChildId(provider, rootConnectorItem);
            }

            if (Providers.IsNetworkShareConnector(provider))
            {
                return await GetConnectorRootPathById(provider, rootConnectorItem);
            }

            return await GetConnectorRootPathByProvider(provider);
        }

        private async Task<string> GetConnectorRootPathByProvider(string provider)
        {
            var foundGroup = await itemSearcher.TryGetConnectorGroup(provider);
            if (!foundGroup.success)
            {
                throw new Exception($"Unable to resolve connector item path, could not find the connector group for provider: {provider}");
            }
            return foundGroup.foundItem.LocalPath.ToString();
        }

        private async Task<string> GetConnectorRootPathById(string provider, Item rootConnectorItem)
        {
            var foundItem = await itemSearcher.TryGetConnectorById(provider, (MeldaRixId)rootConnectorItem.Id);
            if (!foundItem.success)
            {
                throw new Exception($"Unable to resolve connector item path, could not find the connector with id: {rootConnectorItem.Id}");
            }
            return foundItem.foundItem.LocalPath.ToString();
        }

        private async Task<string> GetConnectorRootPathByChildId(string provider, Item rootConnectorItem)
        {
            var foundItem = await itemSearcher.TryGetConnectorByConnectorChildId(provider, (MeldaRixId)rootConnectorItem.Id);
            if (!foundItem.success)
            {
                throw new Exception($"Unable to resolve connector item path, could not find the connector with child id: {rootConnectorItem.Id}");
            }
            return foundItem.foundItem.LocalPath.ToString();
        }

        /// <summary>
        /// Pops the topmost ancestors that are not path segments: one for SharePoint or OneDrive
        /// for Business, returning before the next check, and three for SharePoint Online.
        /// Stack.Pop throws InvalidOperationException if fewer ancestors were found.
        /// </summary>
        private Stack<Item> RemoveNonPathSegments(Stack<Item> itemStack, string provider)
        {
            if (Providers.IsSharePointConnector(provider) || Providers.IsOneDriveForBusinessConnector(provider))
            {
                itemStack.Pop();
                return itemStack;
            }

            // Remove any virtual folders that exist between connector, library and path
            if (Providers.IsSharePointOnlineConnector(provider))
            {
                itemStack.Pop();
                itemStack.Pop();
                itemStack.Pop();
            }

            return itemStack;
        }

        private bool IsBreadcrumbsSupportedByProvider(string provider)
        {
            return Providers.IsOffice365Connector(provider) || Providers.IsPersonalCloudConnector(provider);
        }
    }
}
