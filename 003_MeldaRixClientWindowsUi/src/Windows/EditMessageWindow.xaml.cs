/*
 * Dialog for editing custom notification text held in a CustomNotificationTextViewModel. The
 * constructor binds the view model and creates a command that applies the edited text through the
 * view model and then closes. The send flag only changes the button caption. Clicking the grid
 * swaps the message label for the editable text box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class EditMessageWindow
    {
        protected CustomNotificationTextViewModel ViewModel
        {
            get { return DataContext as CustomNotificationTextViewModel; }
            set { DataContext = value; }
        }

        public EditMessageWindow(CustomNotificationTextViewModel customNotificationTextVm, bool send = false)
        {
            InitializeComponent();
            Name = "EditMessageWindow";
            ViewModel = customNotificationTextVm;

            // CanExecuteNotificationTextCommand always returns true, so the command is never
            // disabled.
            ChangeNotificationTextCommand = new RelayCommand(ExecuteChangeNotificationTextCommand, CanExecuteNotificationTextCommand);
            // The command does the same thing either way; send only picks the caption.
            ChangeNotificationTextButton.Content = send ? AppResources.FolderPermission_SendMessage : AppResources.Done;

        }

        protected override Grid BaseLayoutRoot
        {
            get { return LayoutRoot; }
        }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.NotifyUsers; }
        }

        public RelayCommand ChangeNotificationTextCommand { get; private set; }

        private void ExecuteChangeNotificationTextCommand()
        {
            ViewModel.ChangeNotificationText();
            Close();
        }

        private bool CanExecuteNotificationTextCommand()
        {
            return true;
        }

        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            MessageLabel.Visibility = Visibility.Collapsed;
            MessageTextBox.Visibility = Visibility.Visible;
            // Selecting zero characters at Text.Length puts the caret after the last character, so
            // a 12-character message leaves it at index 12.
            MessageTextBox.Select(MessageTextBox.Text.Length, 0);
            MessageTextBox.Focus();
        }
    }
}
