using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    /// <summary>
    /// Starts a workflow on the window's files: the people taking part, the due date of the workflow
    /// and the button that starts it, all bound to the window's SendExternalFilesViewModel.
    /// </summary>
    public class StartWorkflowControl : UserControl
    {
        /// <summary>
        /// Builds the view; the bindings resolve once the window has set its view model.
        /// </summary>
        public void Initialize()
        {
            var recipients = new RecipientsControl { Margin = new Thickness(0, 0, 0, 8) };
            recipients.SetBinding(RecipientsControl.TokenItemsSourceProperty, new Binding("SendItemsViewModel.Contacts"));
            recipients.AutoCompleteTextBox.ValidateText = FormattedEmailParser.ParseListOfAddresses;
            recipients.AddressBookButton.Click += (sender, e) =>
                WindowManager.Show(() => new AddressBookWindow(((SendExternalFilesViewModel)DataContext).SendItemsViewModel.Contacts, false), false, Window.GetWindow(this));

            var dueDatePicker = new DatePicker { Margin = new Thickness(0, 0, 0, 8) };
            dueDatePicker.SetBinding(DatePicker.SelectedDateProperty, new Binding("WorkflowOptions.Due") { Mode = BindingMode.TwoWay });

            var startButton = new BetterButton { Content = AppResources.Action_InitiateApproval, HorizontalAlignment = HorizontalAlignment.Right };
            startButton.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandProperty, new Binding("StartWorkflowCommand"));

            var layout = new StackPanel { Margin = new Thickness(12) };
            layout.Children.Add(recipients);
            layout.Children.Add(dueDatePicker);
            layout.Children.Add(startButton);
            Content = layout;
        }
    }
}
