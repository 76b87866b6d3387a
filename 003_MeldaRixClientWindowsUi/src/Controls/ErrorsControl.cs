using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// The dashboard's errors tab: how many actions the drive could not carry out.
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
            Content = layout;
        }

        public void Init(ErrorsViewModel errorsViewModel)
        {
            DataContext = errorsViewModel;
        }
    }
}
