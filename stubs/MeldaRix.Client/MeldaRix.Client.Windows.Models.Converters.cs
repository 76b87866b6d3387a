// Stand-in for the product's drive model converters: MeldaRix.Client.Windows.Models.Converters.
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Models.Converters
{
    public interface IModelConverter
    {
        FileSystemFolder ToFileSystemFolder(Item item, InternalPath parentPath);

        ItemInfo ToItemInfo(ItemAction actions);
    }

    public class ModelConverter : IModelConverter
    {
        /// <summary>
        /// The drive's record of a server folder placed under the given path.
        /// </summary>
        public FileSystemFolder ToFileSystemFolder(Item item, InternalPath parentPath)
        {
            var folder = new FileSystemFolder
            {
                Id = item.Id,
                url = item.url,
                FileSizeBytes = item.FileSizeBytes,
                SemanticPath = item.SemanticPath,
                Parent = item.Parent,
                Info = item.Info,
                ParentPath = parentPath,
                Name = new FileName(item.Name),
                FileName = new FileName(item.FileName ?? item.Name)
            };

            if (item is Folder source)
            {
                folder.FileCount = source.FileCount;
                folder.HasRemoteChildren = source.HasRemoteChildren;
            }

            return folder;
        }

        public ItemInfo ToItemInfo(ItemAction actions)
        {
            return new ItemInfo { Actions = actions };
        }
    }
}
