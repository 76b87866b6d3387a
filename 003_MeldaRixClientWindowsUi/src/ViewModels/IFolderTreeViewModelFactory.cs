using MeldaRix.Client.Windows.Models.App;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// Builds the view model of a node of the sync selection folder tree.
    /// </summary>
    public interface IFolderTreeViewModelFactory
    {
        FolderTreeViewModel GetViewModel(FileSystemFolder folder, bool? initialSelectedState, bool IsGpoManaged = false);
    }
}
