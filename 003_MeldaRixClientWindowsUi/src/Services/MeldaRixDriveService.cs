/*
 * Turns user-visible mount point paths into the items behind them. Each path is checked for
 * validity, mapped to an internal path by asking the registered mount points in turn, and then
 * fetched through the item service together with its parent folder. A path that fails the check or
 * that no mount point claims is skipped without error. The result can therefore be shorter than
 * the input, and it keeps the input order.
 */
using System.Collections.Generic;
using System.Linq;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services
{
   public class MeldaRixDriveService : IMeldaRixDriveService
   {
       private readonly IItemService itemService;
       private readonly IMountPointService mountPointService;

       public MeldaRixDriveService(IItemService itemService, IMountPointService mountPointService)
       {
           this.itemService = itemService;
           this.mountPointService = mountPointService;
       }

       public async Task<IEnumerable<Item>> GetInternalItemsAsync(IEnumerable<string> mountPointPaths)
       {
           // The capacity is the input count, which is an upper bound because skipped paths add
           // nothing; Count() may walk the sequence once before the loop does.
           IList<Item> items = new List<Item>(mountPointPaths.Count());

           foreach (var path in mountPointPaths)
           {
               if (!MountPointPath.IsValidMountPointPath(path)) continue;

               var mountPointPath = new MountPointPath(path);

               if (!TryGetInternalPath(mountPointPath, out var internalPath)) continue;

               // Each fetch is awaited before the next path starts, so the lookups run one after
               // another rather than in parallel.
               var item = await GetItem(internalPath);
               items.Add(item);
           }

           return items;
       }

       private bool TryGetInternalPath(MountPointPath mountPointPath, out InternalPath internalPath)
       {
           var mapPoints = mountPointService.GetMountPoints();
           foreach (var mapPoint in mapPoints)
           {
               // The first mount point that claims the path wins, in whatever order GetMountPoints
               // returns them.
               if (mapPoint.TryGetInternalPath(mountPointPath, out internalPath)) return true;
           }
           // The out parameter must be assigned on the failure path too, so it gets the default
           // value.
           internalPath = default;
           return false;
       }

       /// <summary>
       /// Makes two item-service calls per path, one for the item and one for its parent. The entry
       /// must implement IFileSystemItem, or the cast throws.
       /// </summary>
       private async Task<Item> GetItem(InternalPath path)
       {
           //try to get the item.
           var entry = await itemService.GetAsync(path);
           //Get the parent item so that we can see if we actually have a synced folder
           //or if we are in a virtualized folder.
           var parentPath = ((IFileSystemItem)entry).ParentPath;
           entry.Parent = await itemService.GetAsync<FileSystemFolder>(parentPath);

           return entry;
       }
      
   }
}
