/*
 * Collects recipients and a destination folder for a request-files email, then passes the send on
 * to a view model resolved under a fresh key. The constructor wires up the recipient box, the
 * address book button and the destination control, then starts loading the view model without
 * waiting, so ViewModel stays null until that load assigns it. The window's RequestCommand mirrors
 * the view model's command and is re-evaluated whenever the recipient text or the inner command's
 * state changes. On closing, the view model is unregistered under the same key and reset. A
 * request-file-complete message saves the message options and closes the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class RequestWindow : BaseWindow
    {
        private AutoCompleteTextBox recipientsTextBox;
        private Folder destinationFolder;

        /// <summary>
        /// A new GUID string is made for each load. It names the view model instance in the service
        /// locator and is the key used to unregister it on closing.
        /// </summary>
        public string Key { get; private set; }

        protected WindowsRequestItemsViewModel ViewModel
        {
            get { return DataContext as WindowsRequestItemsViewModel; }
            set { DataContext = value; }
        }

        public RequestWindow()
            : this(null)
        {
        }

        public RequestWindow(Folder destinationFolder)
        {
            Closing += RequestWindow_Closing;
            InitializeComponent();
            Name = "RequestWindow";

            // CanExecute is only re-read when RaiseCanExecuteChanged is called, which happens on
            // text changes, on changes to the inner command and at the end of LoadViewModel.
            RequestCommand = new RelayCommand(ExecuteRequestCommand, CanExecuteRequestCommand);
            Recipients.AddressBookButton.Click += AddressBookButton_Click;
            RequestDestinationControl.EditRequestDestination += RequestDestinationControl_EditRequestDestination;
            // Gives the request button this window as its data context, so its bindings resolve
            // against the window rather than the view model.
            RequestButton.DataContext = this;

            recipientsTextBox = Recipients.AutoCompleteTextBox;
            recipientsTextBox.ValidateText = RecipientsTextBox_ValidateText;
            recipientsTextBox.DataRequested = RecipientsTextBox_DataRequested;
            recipientsTextBox.TextChanged += RecipientsTextBox_TextChanged;
            recipientsTextBox.CanAddToken += RecipientsTextBox_CanAddRecipient;

            RequestHeader.Text = string.Format(AppResources.Title_RequestEmail, Globals.AppTitle);

            // In the designer no view model is loaded and ViewModel stays null; the null check in
            // the closing handler covers that case.
            if (IsInDesignMode)
            {
                return;
            }

            // The load is not awaited, so the window can appear before ViewModel exists or has
            // finished loading.
            LoadViewModel(destinationFolder).Forget(null);
        }

        public void ChangeRequestDestination(Folder newDestination)
        {
            // Requires a loaded view model; before LoadViewModel assigns one, ViewModel is null
            // and this call throws.
            ViewModel.Parent = newDestination;
        }

        protected override void RegisterMessages()
        {
            Ioc.Messenger.TryRegisterOnUIThread<RequestFileCompleteMessage>(this, HandleRequestFileCompleteMessage);
        }

        private void HandleRequestFileCompleteMessage(RequestFileCompleteMessage msg)
        {
            // Saving is not awaited; the window closes right away.
            MessageOptionsOverlay.MessageOptions.SaveAsync().Forget(null);
            Close();
        }

        private async Task LoadViewModel(Folder destination)
        {
            Key = Guid.NewGuid().ToString();
            ViewModel = ServiceLocator.Current.GetInstance<WindowsRequestItemsViewModel>(Key);
            // Paired with the unsubscribe in the closing handler, this lets changes to the inner
            // command refresh this window's command.
            ViewModel.RequestCommand.CanExecuteChanged += InternalRequestCommand_CanExecuteChanged;

            await ViewModel.LoadAsync(destination, ShareActionType.Link);
            destinationFolder = ViewModel.Parent;

            await MessageOptionsOverlay.MessageOptions.Load(SendType.RequestItems, false, true, null);
            // Re-evaluated now that loading is done, because CanExecuteRequestCommand depends on
            // IsLoaded and Parent.
            RequestCommand.RaiseCanExecuteChanged();
            ViewModel.IsVisible = true;
        }

        private void RequestWindow_Closing(object sender, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                ViewModel.RequestCommand.CanExecuteChanged -= InternalRequestCommand_CanExecuteChanged;
                Ioc.ViewModelService.Unregister<RequestItemsViewModel>(Constraint.NotNull(Key, nameof(Key)));
                ViewModel.Reset();
            }

            // These steps run even when no view model was loaded: any open address book window is
            // closed and the shared address book view model is reset.
            WindowManager.GetExisting<AddressBookWindow>()?.Close();
            ServiceLocator.Current.GetInstance<AddressBookViewModel>().Reset();
        }

        private object RecipientsTextBox_ValidateText(string arg)
        {
            return FormattedEmailParser.ParseListOfAddresses(arg);
        }

        private bool RecipientsTextBox_CanAddRecipient(object recipient)
        {
            // Only contact view models can become tokens; any other object is rejected.
            var contactVm = recipient as ContactViewModel;
            if (contactVm == null)
            {
                return false;
            }

            // A contact is a duplicate if it matches an existing recipient by view model id or by
            // email, so a second contact with an address already added is refused.
            return !ViewModel.Contacts.Any(c => c.ViewModelId() == contactVm.ViewModelId() || c.Email == contactVm.Email);
        }

        private async Task<object> RecipientsTextBox_DataRequested(string text)
        {
            // Null or empty text is sent as an empty string; any other text is trimmed first.
            IEnumerable<ContactViewModel> contacts = await ViewModel.FilterContacts(string.IsNullOrEmpty(text) ? string.Empty : text.Trim(), 0, 50);
            if (contacts == null)
            {
                return null;
            }

            foreach (ContactViewModel vm in contacts)
            {
                // Marks suggestions that are already recipients, matching on view model id only,
                // unlike the email check in RecipientsTextBox_CanAddRecipient.
                vm.IsAdded = ViewModel.Contacts.Any(contact => contact.ViewModelId() == vm.ViewModelId());
            }

            return contacts;
        }

        private void RecipientsTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RequestCommand.RaiseCanExecuteChanged();
        }

        public RelayCommand RequestCommand { get; set; }

        private void ExecuteRequestCommand()
        {
            // Delegates to the view model; the window's own command only adds the text box's error
            // state to the inner command's CanExecute.
            ViewModel.RequestCommand.Execute();
        }

        private void InternalRequestCommand_CanExecuteChanged(object sender, EventArgs eventArgs)
        {
            RequestCommand.RaiseCanExecuteChanged();
        }

        private bool CanExecuteRequestCommand()
        {
            // Any exception thrown during the check yields false, which disables the button.
            try
            {
                // ViewModel is null-checked before any of its members are read; while the load is
                // still running the check stops there.
                return !recipientsTextBox.HasErrors
                       && ViewModel != null
                       && ViewModel.IsLoaded
                       && ViewModel.Parent != null
                       && ViewModel.RequestCommand.CanExecute();
            }
            catch
            {
                return false;
            }
        }

        private void AddressBookButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the address book owned by this window and hands it the view model's contact
            // list.
            WindowManager.Show<AddressBookWindow>(() => new AddressBookWindow(ViewModel.Contacts, false), false, this);
        }

        /// <summary>
        /// The folder picked on the drive becomes the destination, as requesting by email from its
        /// context menu makes it.
        /// </summary>
        private void RequestDestinationControl_EditRequestDestination(object sender, EventArgs e)
        {
            // If no folder is selected, the destination stays unchanged.
            if (ServiceLocator.Current.GetInstance<IFolderSelectHelper>().TrySelectFolder(out var folderPath))
            {
                ServiceLocator.Current.GetInstance<IContextMenuActionService>().RequestEmail(new MountPointPath(folderPath)).Forget(null);
            }
        }

        private void OnMessageOptionsButtonClick(object sender, RoutedEventArgs e)
        {
            // This only shows the overlay; the options are saved when the request-complete message
            // arrives.
            MessageOptionsOverlay.Visibility = Visibility.Visible;
        }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.RequestFiles; }
        }

        protected override Grid BaseLayoutRoot
        {
            get { return LayoutRoot; }
        }
    }
}
