using System.Windows.Controls;
using System.Windows.Data;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Sums up the folders chosen for offline sync: the size they take, in bytes.
    /// </summary>
    public class SyncSelectionSummaryControl : UserControl
    {
        public SyncSelectionSummaryControl()
        {
            var sizeTextBlock = new TextBlock();
            sizeTextBlock.SetBinding(TextBlock.TextProperty, new Binding(nameof(SyncSelectionViewModel.TempSyncSelectionSize))
            {
                Mode = BindingMode.OneWay,
                StringFormat = "{0:N0} " + AppResources.Size_Bytes
            });
            Content = sizeTextBlock;
        }

        public void Init(SyncSelectionViewModel syncSelectionViewModel)
        {
            DataContext = syncSelectionViewModel;
        }
    }
}
