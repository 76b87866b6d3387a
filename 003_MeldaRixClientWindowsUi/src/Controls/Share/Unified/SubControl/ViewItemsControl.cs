using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl
{
    /// <summary>
    /// Lists the items of a share, from the ViewItemsControlViewModel of the window's view model,
    /// with a button that removes the selected item unless the list is read-only.
    /// </summary>
    public class ViewItemsControl : UserControl
    {
        public ViewItemsControl()
        {
            var list = new ListBox { DisplayMemberPath = "FileItem.Name" };
            list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("ViewItemsControlViewModel.ItemsList"));

            var readOnlyTrigger = new DataTrigger { Binding = new Binding("ViewItemsControlViewModel.IsReadOnly"), Value = true };
            // Hidden keeps the row, where the window puts its own button.
            readOnlyTrigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Hidden));
            var removeButtonStyle = new Style(typeof(BetterButton));
            removeButtonStyle.Triggers.Add(readOnlyTrigger);
            var removeButton = new BetterButton { Content = AppResources.Action_Remove, Style = removeButtonStyle, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            removeButton.SetBinding(ButtonBase.CommandProperty, new Binding("ViewItemsControlViewModel.DeleteCommand"));
            removeButton.SetBinding(ButtonBase.CommandParameterProperty, new Binding(nameof(ListBox.SelectedItem)) { Source = list });

            var layout = new DockPanel();
            DockPanel.SetDock(removeButton, Dock.Bottom);
            layout.Children.Add(removeButton);
            layout.Children.Add(list);
            Content = layout;
        }
    }
}
