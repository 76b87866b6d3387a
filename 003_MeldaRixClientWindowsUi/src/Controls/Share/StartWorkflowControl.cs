using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    /// <summary>
    /// Starts a workflow on the window's files: the due date of the workflow and the button that
    /// starts it, both bound to the window's SendExternalFilesViewModel.
    /// </summary>
    public class StartWorkflowControl : UserControl
    {
        /// <summary>
        /// Builds the view; the bindings resolve once the window has set its view model.
        /// </summary>
        public void Initialize()
        {
            var dueDatePicker = new DatePicker { Margin = new Thickness(0, 0, 0, 8) };
            dueDatePicker.SetBinding(DatePicker.SelectedDateProperty, new Binding("WorkflowOptions.Due") { Mode = BindingMode.TwoWay });

            var startButton = new BetterButton { Content = AppResources.Action_InitiateApproval, HorizontalAlignment = HorizontalAlignment.Right };
            startButton.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandProperty, new Binding("StartWorkflowCommand"));

            var layout = new StackPanel { Margin = new Thickness(12) };
            layout.Children.Add(dueDatePicker);
            layout.Children.Add(startButton);
            Content = layout;
        }
    }
}
