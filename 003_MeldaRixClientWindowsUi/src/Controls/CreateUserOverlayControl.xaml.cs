/*
 * Prepares a contact view model for entering a new contact in this overlay, marks the email box
 * when its text fails a loose email check, and hides the overlay on close. Load must run before
 * the close button or the callback are used, because both reach the view model through
 * DataContext, which holds nothing until Load sets it.
 */
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.ViewModels;
using Contact = MeldaRix.Api.Client.Models.Contact;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Interaction logic for CreateUserOverlayControl.xaml
    /// </summary>
    public partial class CreateUserOverlayControl : UserControl
    {
        /// <summary>
        /// Reads and writes go through DataContext, so bindings and code share one reference; the
        /// as-cast yields null if DataContext holds any other type.
        /// </summary>
        protected ContactViewModel ViewModel
        {
            get { return DataContext as ContactViewModel; }
            set { DataContext = value; }
        }

        public CreateUserOverlayControl()
        {
            InitializeComponent();
        }

        public void Load(ContactViewModel viewModel)
        {
            this.ViewModel = viewModel;

            // A fresh Contact on each Load keeps earlier entries from carrying over.
            ViewModel.Contact = new Contact();
            ViewModel.RequireAllInformation = true;

            // The callback runs only when the view model invokes it; it flags the contact as
            // selected and for the personal address book, then collapses the overlay.
            ViewModel.CreateContactOverride = () =>
            {
                ViewModel.IsSelected = true;
                ViewModel.AddToPersonalAddressBook = true;
                Visibility = Visibility.Collapsed;
            };
        }

        private void EmailTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Empty text counts as valid, so only non-empty text that fails the check turns the
            // error state on; for example "abc" shows the error and "" clears it.
            if (! string.IsNullOrEmpty(EmailTextBox.Text) && ! WeakEmailValidation.IsValidEmailAddress(EmailTextBox.Text))
            {
                EmailTextBox.ShowErrorState = true;
                return;
            }

            EmailTextBox.ShowErrorState = false;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Reset has to run before the next line, because once DataContext is null the
            // ViewModel getter returns null.
            ViewModel.Reset();
            ViewModel = null;

            EmailTextBox.ShowErrorState = false;
            Visibility = Visibility.Collapsed;
        }
    }
}
