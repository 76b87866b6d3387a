using System.Windows.Controls;
using System.Windows.Data;

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl
{
    /// <summary>
    /// Lists the items of a share, from the ViewItemsControlViewModel of the window's view model.
    /// </summary>
    public class ViewItemsControl : UserControl
    {
        public ViewItemsControl()
        {
            var list = new ListBox();
            list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("ViewItemsControlViewModel.ItemsList"));
            Content = list;
        }
    }
}
