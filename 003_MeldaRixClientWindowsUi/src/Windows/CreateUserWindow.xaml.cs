/*
 * Dialog for entering a new contact into a ContactViewModel supplied by the caller. Load has to be
 * called after construction: it gives the view model an empty Contact, requires all information,
 * and installs the action that finishes the dialog. The email field is checked each time it loses
 * focus.
 */
using System.Windows.Controls;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Controls;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class CreateUserWindow
    {
        protected ContactViewModel ViewModel
        {
            get { return DataContext as ContactViewModel; }
            set { DataContext = value; }
        }

        public CreateUserWindow(ContactViewModel viewModel)
        {
            InitializeComponent();
            Name = "CreateUserWindow";
            ViewModel = viewModel;
        }

        public void Load()
        {
            ViewModel.Contact = new Api.Client.Models.Contact();
            ViewModel.RequireAllInformation = true;
            // When the view model invokes this action, it marks the contact as selected and for
            // the personal address book, then closes the dialog.
            ViewModel.CreateContactOverride = () =>
                                                  {
                                                      ViewModel.IsSelected = true;
                                                      ViewModel.AddToPersonalAddressBook = true;
                                                      Close();
                                                  };
        }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.AddUser; }
        }

        protected override Grid BaseLayoutRoot
        {
            get { return LayoutRoot; }
        }

        private void EmailTextBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            // Empty text clears the error state; only non-empty text that fails
            // WeakEmailValidation turns it on.
            if (!string.IsNullOrEmpty(EmailTextBox.Text) && !WeakEmailValidation.IsValidEmailAddress(EmailTextBox.Text))
            {
                EmailTextBox.ShowErrorState = true;
            }
            else
            {
                EmailTextBox.ShowErrorState = false;
            }
        }
    }
}
