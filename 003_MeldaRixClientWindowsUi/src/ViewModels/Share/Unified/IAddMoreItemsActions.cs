using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    /// <summary>
    /// What the item list of a share offers for adding more items to it; the share window hands it
    /// to the window that uploads them.
    /// </summary>
    public interface IAddMoreItemsActions
    {
        /// <summary>
        /// Uploads the local files into the folder of the share and adds them to its items.
        /// </summary>
        Task AddFilesAsync(IList<string> paths);
    }
}
