using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// The dashboard's errors tab: how many items need attention, and the list of them, each with its
    /// actions as a context menu.
    /// </summary>
    public class ErrorsControl : UserControl
    {
        public ErrorsControl()
        {
            var countTextBlock = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 8, 0) };
            countTextBlock.SetBinding(TextBlock.TextProperty, new Binding(nameof(ErrorsViewModel.Count)) { Mode = BindingMode.OneWay });

            var layout = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12) };
            layout.Children.Add(countTextBlock);
            layout.Children.Add(new TextBlock { Text = AppResources.ToolTipText_Errors });

            var list = new ListBox();
            list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ErrorsViewModel.Errors)));
            list.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "DashboardItemContainerStyle");
            DockPanel.SetDock(layout, Dock.Top);

            var root = new DockPanel();
            root.Children.Add(layout);
            root.Children.Add(list);
            Content = root;
        }

        public void Init(ErrorsViewModel errorsViewModel)
        {
            DataContext = errorsViewModel;
        }
    }
}
