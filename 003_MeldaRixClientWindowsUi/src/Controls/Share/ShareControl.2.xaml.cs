/*
 * A WPF share form that keeps a SendExternalFilesViewModel (the DataContext), a recipients token
 * box, a message options overlay and a file list in step. Initialize must run first: it builds the
 * XAML, resolves the dispatcher service, wires recipient validation and autocomplete, and awaits
 * loading of the message options. After that, the Loaded and DataContextChanged handlers attach to
 * the view model's selection events. Selection changes, option property changes and transfer
 * status messages are pushed onto the UI thread. There they recompute the encrypted-email state
 * and the connector and file-box warning banners, which read both the share view model and the
 * options view model.
 */
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Cs.Win.Ui.Controls;
using MeldaRix.Client.Cs.Win.Ui.Controls.Share;
using MeldaRix.Client.MvvmLight.Service;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Drives;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.MvvmLight;
using MeldaRix.MvvmLight.Ioc;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    /// <summary>
    /// Interaction logic for ShareControl.xaml
    /// </summary>
    public partial class ShareControl : UserControl
    {
        /// <summary>
        /// Resolved in Initialize, so it is null until then, and the marshalled handlers below
        /// depend on it.
        /// </summary>
        private IUIDispatcherService dispatcherService;
        private AutoCompleteTextBox recipientsTextBox;

        /// <summary>
        /// InitializeComponent is not called here but in Initialize, so named elements such as
        /// MessageOptionsOverlay and FileList, which these handlers touch, exist only once
        /// Initialize has run.
        /// </summary>
        public ShareControl()
        {            
            Loaded += new RoutedEventHandler(ShareControl_Loaded);
            Unloaded += new RoutedEventHandler(ShareControl_Unloaded);
            DataContextChanged += ShareControl_DataContextChanged;
        }

        /// <summary>
        /// Must be awaited before the control is shown; sendType and hideEncryptionOption are only
        /// passed through to the message options loader.
        /// </summary>
        public async Task Initialize(SendType sendType = SendType.SendFile, bool hideEncryptionOption = false)
        {
            InitializeComponent();
            dispatcherService = Ioc.ServiceLocator.GetInstance<IUIDispatcherService>();

            Recipients.AddressBookButton.Click += AddressBookButton_Click;
            recipientsTextBox = Recipients.AutoCompleteTextBox;
            recipientsTextBox.ValidateText = RecipientsTextBox_ValidateToken;
            recipientsTextBox.DataRequested = RecipientsTextBox_DataRequested;
            recipientsTextBox.TextChanged += TokenControl_TextChanged;
            // Appends to any predicate already set; invoking a multicast delegate that returns
            // bool yields the result of the last one added, which is
            // RecipientsTextBox_CanAddRecipient.
            recipientsTextBox.CanAddToken = recipientsTextBox.CanAddToken + RecipientsTextBox_CanAddRecipient;
            
            // Removing before adding keeps a single subscription if Initialize is called more than
            // once on the same control.
            MessageOptionsOverlay.MessageOptions.ViewModelLoaded     -= MessageOptions_ViewModelLoaded;
            MessageOptionsOverlay.MessageOptions.ViewModelUnloaded   -= MessageOptions_ViewModelUnloaded;
            MessageOptionsOverlay.MessageOptions.ViewModelLoaded     += MessageOptions_ViewModelLoaded;
            MessageOptionsOverlay.MessageOptions.ViewModelUnloaded   += MessageOptions_ViewModelUnloaded;

            await MessageOptionsOverlay.MessageOptions.Load(sendType, initialExpandOptions: false, hideEncryptionOption: hideEncryptionOption);
            // Subscribed only after the options load has completed.
            MessageOptionsOverlay.IsVisibleChanged += MessageOptionsOverlay_IsVisibleChanged;
        }
        /// <summary>
        /// Queues the save on the UI thread and returns without waiting for it to finish.
        /// </summary>
        public void SaveMessageOptions()
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() => 
                MessageOptionsOverlay.MessageOptions.SaveAsync().Forget());
        }

        /// <summary>
        /// Null whenever the DataContext is not a SendExternalFilesViewModel; setting it replaces
        /// the DataContext and so raises DataContextChanged.
        /// </summary>
        protected SendExternalFilesViewModel ViewModel
        {
            get { return DataContext as SendExternalFilesViewModel; }
            set { DataContext = value; }
        }

        /// <summary>
        /// Runs when the options view model becomes available and applies its current encryption
        /// state at once, because earlier property changes were not observed.
        /// </summary>
        private void MessageOptions_ViewModelLoaded(object sender, EventArgs e)
        {
            MessageOptionsOverlay.MessageOptions.ViewModel.PropertyChanged += MessageOptionsViewModel_PropertyChanged;

            if (ViewModel != null)
            {
                // The email counts as encrypted when the option is ticked or the send type itself
                // is EncryptedEmail, here and in the EncryptEmail handler below.
                ViewModel.IsEncryptedEmail = MessageOptionsOverlay.MessageOptions.ViewModel.EncryptEmail 
                    || MessageOptionsOverlay.MessageOptions.ViewModel.SendType == SendType.EncryptedEmail;
            }
        }

        /// <summary>
        /// Detaches from the options view model that is going away so it no longer drives this
        /// control.
        /// </summary>
        private void MessageOptions_ViewModelUnloaded(object sender, EventArgs e)
        {
            MessageOptionsOverlay.MessageOptions.ViewModel.PropertyChanged -= MessageOptionsViewModel_PropertyChanged;
        }

        #region Initialization, Clean-up

        private void ShareControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Remove-then-add keeps exactly one selection handler even when the control is loaded
            // again.
            if (ViewModel != null)
            {
                ViewModel.SelectedItemsChanged -= ViewModel_SelectedItemsChanged;
                ViewModel.SelectedItemsChanged += ViewModel_SelectedItemsChanged;
                // Hands the items being sent to the options control so both work on the same share
                // view model.
                MessageOptionsOverlay.MessageOptions.ShareViewModel = ViewModel.SendItemsViewModel;
                RegisterMessages();
                UpdateConnectorShareWarning();
            }

            FileList.SelectedItemsList.ShowMessageOptions += OnMessageOptionsButtonClick;
        }

        private void ShareControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.SelectedItemsChanged -= ViewModel_SelectedItemsChanged;
            }
            if (MessageOptionsOverlay.MessageOptions?.ViewModel != null)
            {
                MessageOptionsOverlay.MessageOptions.ViewModel.PropertyChanged -= MessageOptionsViewModel_PropertyChanged;
            }
        }

        /// <summary>
        /// Moves the selection subscription from the old view model to the new one. Encryption
        /// state and ShareViewModel are synced only if the options view model is already loaded;
        /// otherwise MessageOptions_ViewModelLoaded applies the encryption state later.
        /// </summary>
        private void ShareControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var oldVM = e.OldValue as SendExternalFilesViewModel;
            if (oldVM != null)
            {
                oldVM.SelectedItemsChanged -= ViewModel_SelectedItemsChanged;
            }

            if (ViewModel != null)
            {
                ViewModel.SelectedItemsChanged -= ViewModel_SelectedItemsChanged; // Do not add duplicate handler, but also remove prior to adding handler.
                ViewModel.SelectedItemsChanged += ViewModel_SelectedItemsChanged;

                if(MessageOptionsOverlay.MessageOptions.ViewModel != null)
                {
                    ViewModel.IsEncryptedEmail = MessageOptionsOverlay.MessageOptions.ViewModel.EncryptEmail
                    || MessageOptionsOverlay.MessageOptions.ViewModel.SendType == SendType.EncryptedEmail;

                    MessageOptionsOverlay.MessageOptions.ShareViewModel = ViewModel.SendItemsViewModel;
                }
                
                UpdateConnectorShareWarning();
                UpdateFileBoxShareWarning();
            }
        }

        /// <summary>
        /// The selection event may be raised off the UI thread, so the banner updates are
        /// marshalled before they touch any elements.
        /// </summary>
        private void ViewModel_SelectedItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            dispatcherService.CheckBeginInvokeOnUI((Action)delegate
            {
                UpdateConnectorShareWarning();
                UpdateFileBoxShareWarning();
            });
        }

        /// <summary>
        /// The event args are captured by the marshalled delegate, so the property name is tested
        /// on the UI thread. For example, if the expiration option changes to one of 7 days while
        /// the file-box warning is visible, the message is reformatted with 7.
        /// </summary>
        private void MessageOptionsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            dispatcherService.CheckBeginInvokeOnUI((Action)delegate
            {
                if (e.PropertyName == nameof(MessageOptionsViewModel.SelectedExpirationOption) && FileBoxShareWarning.Visibility == Visibility.Visible
                    && MessageOptionsOverlay.MessageOptions.ViewModel.SelectedExpirationOption != null)
                {
                    FileBoxShareWarning.Message = string.Format(AppResources.Share_FileBoxWarning, MessageOptionsOverlay.MessageOptions.ViewModel.SelectedExpirationOption.ExpirationDays);
                }
                else if (e.PropertyName == nameof(MessageOptionsViewModel.EncryptEmail))
                {
                    ViewModel.IsEncryptedEmail = MessageOptionsOverlay.MessageOptions.ViewModel.EncryptEmail
                    || MessageOptionsOverlay.MessageOptions.ViewModel.SendType == SendType.EncryptedEmail;
                    // The message box banner follows the combined flag, so an EncryptedEmail send
                    // type shows it even when the checkbox is clear.
                    MessageTextBox.ShowBanner = ViewModel.IsEncryptedEmail;
                    // Encryption changes which recipients are valid, so both validations are rerun
                    // right after the flag changes.
                    ViewModel.ValidateEncryptedEmailState();
                    ViewModel.ValidateRecipients();
                }
                else if (e.PropertyName == nameof(MessageOptionsViewModel.EffectiveLinkToLatest))
                {
                    UpdateConnectorShareWarning();
                }
            });
        }

        #endregion

        /// <summary>
        /// Mirrors the token box's error state into the view model on every text change.
        /// </summary>
        private void TokenControl_TextChanged(object sender, TextChangedEventArgs e)
        {
            ViewModel.HasInvalidAddress = recipientsTextBox.HasErrors;
        }

        private void AddressBookButton_Click(object sender, RoutedEventArgs e)
        {
            // The address book receives the current contacts and the encryption flag, and is owned
            // by the nearest BaseWindow ancestor.
            WindowManager.Show<AddressBookWindow>(() => new AddressBookWindow(ViewModel.SendItemsViewModel.Contacts, ViewModel.IsEncryptedEmail), false,
                this.GetVisualParent<BaseWindow>());
        }

        private void OnMessageOptionsButtonClick(object sender, RoutedEventArgs e)
        {
             MessageOptionsOverlay.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// While the options overlay is visible the file list's drag-drop adorner is hidden, and it
        /// is shown again when the overlay hides.
        /// </summary>
        private void MessageOptionsOverlay_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                var messageOptionsOverlay = sender as MessageOptionsOverlayControl;
                if (messageOptionsOverlay.Visibility == Visibility.Visible)
                {
                    this.FileList.HideDragDropAdorner();
                }
                else
                {
                    this.FileList.ShowDragDropAdorner();
                }

            });
        }
        private void RegisterMessages()
        {
            // Registered against this instance, so the messenger delivers TransferStatusMessage to
            // it until it is unregistered.
            Ioc.Messenger.Register<TransferStatusMessage>(this, HandleTransferStatusMessage);
        }

        private void HandleTransferStatusMessage(TransferStatusMessage msg)
        {
            dispatcherService.CheckBeginInvokeOnUI((Action)delegate
            {
                ViewModel.OnStatusMessageReceived(msg);
            });
        }
        
       /// <summary>
       /// The warning shows only when some selected item is a connector item, the options are
       /// loaded and EffectiveLinkToLatest is off. The wording uses the total selection count: one
       /// connector item alone gives the singular text, while three items with one connector item
       /// give the plural.
       /// </summary>
       private void UpdateConnectorShareWarning()
        {
            if (ViewModel == null)
            {
                return;
            }
            if (ViewModel.SelectedItems.Any(i => CoreUtils.IsConnectorItem(i))
                && MessageOptionsOverlay.MessageOptions.ViewModel != null
                && !MessageOptionsOverlay.MessageOptions.ViewModel.EffectiveLinkToLatest)
            {
                ConnectorShareWarning.Visibility = Visibility.Visible;
                ConnectorShareWarning.Message = ViewModel.SelectedItems.Count == 1 ? AppResources.Share_ConnectorItemWarning : AppResources.Share_ConnectorItemsWarning;
            }
            else
            {
                ConnectorShareWarning.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// The warning shows when any selected item's parent is a file box and the user's
        /// Send_Expiration is null, -1 or larger than the chosen option's days. For example, 30
        /// against a 7-day option shows the message with 7. With 7 against 14, or with no options
        /// loaded, the banner and IsFileBoxDestination are left as they were.
        /// </summary>
        private void UpdateFileBoxShareWarning()
        {
            if (ViewModel == null)
            {
                return;
            }
            if (ViewModel.SelectedItems != null && ViewModel.SelectedItems.Any(i => i.Parent.IsFileBox()))
            {
                var localUser = ViewModel.IdentityService.LocalUser;
                if (localUser != null && MessageOptionsOverlay.MessageOptions.ViewModel?.SelectedExpirationOption != null
                    && (localUser.Send_Expiration == null || localUser.Send_Expiration == -1
                    || localUser.Send_Expiration > MessageOptionsOverlay.MessageOptions.ViewModel.SelectedExpirationOption.ExpirationDays))
                {
                    FileBoxShareWarning.Visibility = Visibility.Visible;
                    FileBoxShareWarning.Message = string.Format(AppResources.Share_FileBoxWarning, MessageOptionsOverlay.MessageOptions.ViewModel.SelectedExpirationOption.ExpirationDays);
                    MessageOptionsOverlay.MessageOptions.IsFileBoxDestination = true;
                }
            }
            else
            {
                MessageOptionsOverlay.MessageOptions.IsFileBoxDestination = false;
                FileBoxShareWarning.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns whatever ParseListOfAddresses produces for the typed text; the token box decides
        /// how to treat the result.
        /// </summary>
        private object RecipientsTextBox_ValidateToken(string arg)
        {
            return arg.ParseListOfAddresses();
        }

        /// <summary>
        /// Rejects anything that is not a ContactViewModel, and any contact already present that
        /// matches by view model id or by email.
        /// </summary>
        private bool RecipientsTextBox_CanAddRecipient(object recipient)
        {
            ContactViewModel contactVm = recipient as ContactViewModel;
            if (contactVm == null)
            {
                return false;
            }
            if (ViewModel.SendItemsViewModel.Contacts.Any(c => c.ViewModelId() == contactVm.ViewModelId() || c.Email == contactVm.Email))
            {
                return false; // Already have this recipient in the Contacts list, no need to add it again.
            }
            return true;
        }

        /// <summary>
        /// Leading and trailing spaces are trimmed before the lookup, so "  ann " searches for
        /// "ann".
        /// </summary>
        private async Task<object> RecipientsTextBox_DataRequested(string text)
        {
            return await ViewModel.GetContactList(text.Trim());
        }

        public object FooterContent
        {
            get { return GetValue(FooterContentProperty); }
            set { SetValue(FooterContentProperty, value); }
        }

        public static readonly DependencyProperty FooterContentProperty =
            DependencyProperty.Register("FooterContent", typeof(object), typeof(ShareControl),
                new PropertyMetadata(null, new PropertyChangedCallback(OnFooterContentPropertyChanged)));

        private static void OnFooterContentPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as ShareControl;
            if (control != null)
            {
                control.FooterContent = e.NewValue;
            }
        }

        /// <summary>
        /// Defaults to true through the registered metadata.
        /// </summary>
        public bool ShowAddressBook
        {
            get { return (bool)GetValue(ShowAddressBookProperty); }
            set { SetValue(ShowAddressBookProperty, value); }
        }

        public static readonly DependencyProperty ShowAddressBookProperty =
            DependencyProperty.Register("ShowAddressBook", typeof(bool), typeof(ShareControl),
            new PropertyMetadata(true));
    }
}
