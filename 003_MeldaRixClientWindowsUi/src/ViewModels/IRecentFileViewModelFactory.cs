using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// Builds the view model of a recently used file.
    /// </summary>
    public interface IRecentFileViewModelFactory
    {
        RecentFileViewModel GetViewModel(Item item);
    }
}
