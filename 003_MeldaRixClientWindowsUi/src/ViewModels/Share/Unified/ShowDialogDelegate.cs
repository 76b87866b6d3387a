using System.Collections.Generic;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    /// <summary>
    /// Shows the link or email dialog of a share window for the items; the task completes once the
    /// dialog has been shown.
    /// </summary>
    public delegate Task ShowDialogDelegate(SendType sendType, Folder parentFolder, IList<Item> itemsToShare);
}
