using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// Builds the view model of an item.
    /// </summary>
    public interface ISfWindowsItemViewModelFactory
    {
        SfWindowsItemViewModel GetInstance(Item item);
    }
}
