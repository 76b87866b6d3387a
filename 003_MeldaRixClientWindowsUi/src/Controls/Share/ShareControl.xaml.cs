/*
 * Hosts the share form: it wires a recipients auto-complete box, an address book button, a message
 * options overlay and a file list to a SendExternalFilesViewModel taken from the DataContext.
 * Initialize must run first: it builds the visual tree, resolves the UI dispatcher and loads the
 * message options. After that, lifecycle handlers (Loaded, DataContextChanged, Unloaded) subscribe
 * to and unsubscribe from the selection and option-change events. Those events feed three banners
 * (connector, file box and access level) and the encrypted-email flag. Handlers that can be raised
 * off the UI thread are marshalled back through the dispatcher service.
 */
using AutoNotifier;
using Serilog;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Models;
using MeldaRix.Client.Survey.Wpf;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;
using MeldaRix.Client.Windows.Models;
using MeldaRix.Client.Windows.Ui.Controls.Share;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Util;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Views;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Windows.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Caching;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Point = System.Windows.Point;

namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    public partial class ShareControl
    {
        /// <summary>
        /// The change callback writes the incoming value back through the CLR wrapper; because the
        /// value is unchanged, WPF raises no second change.
        /// </summary>
        public static readonly DependencyProperty FooterContentProperty = DependencyProperty.Register("FooterContent", typeof(object), typeof(ShareControl), new PropertyMetadata(default(object), OnFooterContentPropertyChanged));
        /// <summary>
        /// Defaults to true, so the address book stays enabled unless a host turns it off.
        /// </summary>
        public static readonly DependencyProperty ShowAddressBookProperty = DependencyProperty.Register(nameof(ShowAddressBook), typeof(bool), typeof(ShareControl), new PropertyMetadata(true));

        /// <summary>
        /// Assigned only in Initialize, so every handler that marshals through it relies on
        /// Initialize having run.
        /// </summary>
        private IUIDispatcherService dispatcherService;
        /// <summary>
        /// Cached reference to the inner auto-complete box of Recipients, set in Initialize.
        /// </summary>
        private AutoCompleteTextBox recipientsTextBox;

        /// <summary>
        /// Only hooks lifecycle events; InitializeComponent is deferred to Initialize, so named
        /// child controls are not usable until then.
        /// </summary>
        public ShareControl()
        {
            Loaded += ShareControl_Loaded;
            Unloaded += ShareControl_Unloaded;
            DataContextChanged += ShareControl_DataContextChanged;
        }

        /// <summary>
        /// Builds the UI, attaches recipient validation, lookup and duplicate checks, then awaits
        /// loading of the message options for the given send type.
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
            recipientsTextBox.CanAddToken += RecipientsTextBox_CanAddRecipient;

            // Removing before adding keeps a single subscription if Initialize runs more than
            // once.
            MessageOptionsOverlay.MessageOptions.ViewModelLoaded -= MessageOptions_ViewModelLoaded;
            MessageOptionsOverlay.MessageOptions.ViewModelUnloaded -= MessageOptions_ViewModelUnloaded;
            MessageOptionsOverlay.MessageOptions.ViewModelLoaded += MessageOptions_ViewModelLoaded;
            MessageOptionsOverlay.MessageOptions.ViewModelUnloaded += MessageOptions_ViewModelUnloaded;

            // The loaded and unloaded handlers are attached before this await, so a view model
            // load raised during Load is still observed.
            await MessageOptionsOverlay.MessageOptions.Load(sendType, isCopyLink: false, hideEncryptionOption: hideEncryptionOption);

            // Attached only after loading finishes, so visibility changes during the await do not
            // toggle the drag-drop adorner.
            MessageOptionsOverlay.IsVisibleChanged += MessageOptionsOverlay_IsVisibleChanged;
        }

        public void SaveMessageOptions()
        {
            // Fire-and-forget save queued on the UI thread; exceptions go to Forget rather than to
            // the caller.
            dispatcherService.CheckBeginInvokeOnUI(() => MessageOptionsOverlay.MessageOptions.SaveAsync().Forget(null));
        }

        /// <summary>
        /// Null whenever the DataContext is missing or of another type, which is why most handlers
        /// check it first.
        /// </summary>
        protected SendExternalFilesViewModel ViewModel
        {
            get { return DataContext as SendExternalFilesViewModel; }
            set { DataContext = value; }
        }
        /// <summary>
        /// Starts listening to the new options view model and seeds IsEncryptedEmail from it.
        /// </summary>
        private void MessageOptions_ViewModelLoaded(object sender, EventArgs e)
        {
            MessageOptionsOverlay.MessageOptions.ViewModel.PropertyChanged += MessageOptionsViewModel_PropertyChanged;

            if (ViewModel != null)
            {
                // Encrypted when the encrypt option is on or the send type itself is
                // EncryptedEmail; the same rule is repeated in DataContextChanged and the
                // EncryptEmail branch below.
                ViewModel.IsEncryptedEmail = MessageOptionsOverlay.MessageOptions.ViewModel.EncryptEmail ||
                                            MessageOptionsOverlay.MessageOptions.ViewModel.SendType ==
                                             SendType.EncryptedEmail;
            }
        }

        private void MessageOptions_ViewModelUnloaded(object sender, EventArgs e)
        {
            MessageOptionsOverlay.MessageOptions.ViewModel.PropertyChanged -=
                MessageOptionsViewModel_PropertyChanged;
        }

        /// <summary>
        /// Re-subscribes on each load because Unloaded drops the selection subscription; no
        /// warnings are touched when there is no view model.
        /// </summary>
        private void ShareControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.SelectedItemsChanged -= ViewModel_SelectedItemsChanged;
                ViewModel.SelectedItemsChanged += ViewModel_SelectedItemsChanged;

                // Gives the options control the share view model so its options reflect the
                // current send items.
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
        /// Moves the selection subscription from the old view model to the new one and refreshes
        /// dependent state.
        /// </summary>
        private void ShareControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if(e.OldValue is SendExternalFilesViewModel oldVm && oldVm != null)
            {
                oldVm.SelectedItemsChanged -= ViewModel_SelectedItemsChanged;
            }

            if (ViewModel != null)
            {
                ViewModel.SelectedItemsChanged -= ViewModel_SelectedItemsChanged;
                ViewModel.SelectedItemsChanged += ViewModel_SelectedItemsChanged;

                // Skipped until the options view model exists; MessageOptions_ViewModelLoaded
                // covers the later case.
                if (MessageOptionsOverlay.MessageOptions.ViewModel != null)
                {
                    ViewModel.IsEncryptedEmail = MessageOptionsOverlay.MessageOptions.ViewModel.EncryptEmail ||
                                                MessageOptionsOverlay.MessageOptions.ViewModel.SendType ==
                                                 SendType.EncryptedEmail;

                    MessageOptionsOverlay.MessageOptions.ShareViewModel = ViewModel.SendItemsViewModel;
                }

                UpdateConnectorShareWarning();
                UpdateFileBoxShareWarning();
            }
        }

        /// <summary>
        /// Selection changes may arrive off the UI thread, so all banner updates are queued onto
        /// it.
        /// </summary>
        private void ViewModel_SelectedItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                UpdateConnectorShareWarning();
                UpdateFileBoxShareWarning();
                UpdateShareAccessLevelWarning();
            });
        }

        /// <summary>
        /// Reacts only to four option properties; any other property name is ignored.
        /// </summary>
        private void MessageOptionsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                if (e.PropertyName == nameof(MessageOptionsViewModel.SelectedExpirationOption))
                {
                    // The text is only refreshed while the banner is shown;
                    // UpdateFileBoxShareWarning decides visibility.
                    if (FileBoxShareWarning.Visibility == Visibility.Visible && MessageOptionsOverlay.MessageOptions.ViewModel.SelectedExpirationOption != null)
                    {
                        FileBoxShareWarning.Message = string.Format(AppResources.Share_FileBoxWarning, MessageOptionsOverlay.MessageOptions.ViewModel.SelectedExpirationOption.ExpirationDays);
                    }
                }
                else if (e.PropertyName == nameof(MessageOptionsViewModel.EncryptEmail))
                {
                    ViewModel.IsEncryptedEmail = MessageOptionsOverlay.MessageOptions.ViewModel.EncryptEmail ||
                                                MessageOptionsOverlay.MessageOptions.ViewModel.SendType ==
                                                 SendType.EncryptedEmail;
                    // The message box banner follows the encryption state, then recipients and
                    // encryption state are revalidated against it.
                    MessageTextBox.ShowBanner = ViewModel.IsEncryptedEmail;
                    ViewModel.ValidateEncryptedEmailState();
                    ViewModel.ValidateRecipients();
                }
                else if (e.PropertyName == nameof(MessageOptionsViewModel.EffectiveLinkToLatest))
                {
                    UpdateConnectorShareWarning();
                }
                else if (e.PropertyName == nameof(MessageOptionsViewModel.ShareAccessLevelWarning))
                {
                    UpdateShareAccessLevelWarning();
                }
            });
        }

        private void TokenControl_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Mirrors the token box error state into the view model on every keystroke.
            ViewModel.HasInvalidAddress = recipientsTextBox.HasErrors;
        }

        private void AddressBookButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the address book over the current contacts, owned by the enclosing BaseWindow.
            WindowManager.Show(() => new AddressBookWindow(ViewModel.SendItemsViewModel.Contacts, ViewModel.IsEncryptedEmail), false, this.GetVisualParent<BaseWindow>());
        }

        private void OnMessageOptionsButtonClick(object sender, RoutedEventArgs e)
        {
            MessageOptionsOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides the file list's drag-drop adorner while the options overlay is visible and
        /// restores it when hidden.
        /// </summary>
        private void MessageOptionsOverlay_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                if (((MessageOptionsOverlayControl)sender).Visibility == Visibility.Visible)
                {
                    FileList.HideDragDropAdorner();
                }
                else
                {
                    FileList.ShowDragDropAdorner();
                }
            });
        }

        private void RegisterMessages()
        {
            // Transfer status messages are delivered to this control and forwarded to the view
            // model on the UI thread.
            Ioc.Messenger.Register<TransferStatusMessage>(this, HandleTransferStatusMessage);
        }

        private void HandleTransferStatusMessage(TransferStatusMessage msg)
        {
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                ViewModel.OnStatusMessageReceived(msg);
            });
        }

        private void UpdateConnectorShareWarning()
        {
            if (ViewModel == null)
            {
                return;
            }

            // Shown only when a connector item is selected and link-to-latest is explicitly false;
            // a missing options view model yields null, so the banner stays hidden.
            if (ViewModel.SelectedItems.Any(i => i.IsConnectorItem()) &&
                MessageOptionsOverlay.MessageOptions.ViewModel?.EffectiveLinkToLatest == false)
            {
                ConnectorShareWarning.Visibility = Visibility.Visible;
                // With one selected item the singular text is used; with 2 or more the plural text
                // is used.
                ConnectorShareWarning.Message = ViewModel.SelectedItems.Count == 1
                    ? AppResources.Share_ConnectorItemWarning
                    : AppResources.Share_ConnectorItemsWarning;
            }
            else
            {
                ConnectorShareWarning.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdateFileBoxShareWarning()
        {
            if (ViewModel == null)
            {
                return;
            }

            // Any selected item whose parent is a file box triggers the expiration check below.
            if (ViewModel.SelectedItems != null && ViewModel.SelectedItems.Any(i => i.Parent.IsFileBox()))
            {
                var localUser = ViewModel.IdentityService.LocalUser;
                // Example: account expiration 30 days and a chosen option of 7 gives 30 > 7, so
                // the warning shows "7"; an account value of 5 against 7 shows nothing; a null or
                // -1 account value always warns.
                if (localUser != null && MessageOptionsOverlay.MessageOptions.ViewModel?.SelectedExpirationOption != null && (localUser.Send_Expiration == null || localUser.Send_Expiration == -1 || localUser.Send_Expiration > MessageOptionsOverlay.MessageOptions.ViewModel.SelectedExpirationOption.ExpirationDays))
                {
                    FileBoxShareWarning.Visibility = Visibility.Visible;
                    FileBoxShareWarning.Message = string.Format(AppResources.Share_FileBoxWarning, MessageOptionsOverlay.MessageOptions.ViewModel.SelectedExpirationOption.ExpirationDays);
                    // Marks the options control as targeting a file box.
                    MessageOptionsOverlay.MessageOptions.IsFileBoxDestination = true;
                    return;
                }

                // When file box items are selected but the check fails, the banner and destination
                // flag keep their previous state.
                return;
            }

            // Reached only when no file box item is selected: the flag is cleared and the banner
            // collapsed.
            MessageOptionsOverlay.MessageOptions.IsFileBoxDestination = false;
            FileBoxShareWarning.Visibility = Visibility.Collapsed;
        }

        private void UpdateShareAccessLevelWarning()
        {
            // Falls back to an empty message when the options or their view model are not loaded.
            ShareAccessLevelWarningMessage.Message =
                MessageOptionsOverlay.MessageOptions?.ViewModel?.ShareAccessLevelWarning ?? string.Empty;
        }

        private object RecipientsTextBox_ValidateToken(string arg)
        {
            // The parsed address list becomes the token validation result for the typed text.
            return FormattedEmailParser.ParseListOfAddresses(arg);
        }

        private bool RecipientsTextBox_CanAddRecipient(object recipient)
        {
            // Anything other than a ContactViewModel is rejected as a token.
            var contactVm = recipient as ContactViewModel;
            if (contactVm == null)
            {
                return false;
            }

            // Rejects duplicates, matched either by view model id or by email, against contacts
            // already on the send.
            if (ViewModel.SendItemsViewModel.Contacts.Any(c => c.ViewModelId() == contactVm.ViewModelId() ||
                                                               c.Email == contactVm.Email))
            {
                return false;
            }

            return true;
        }

        private async Task<object> RecipientsTextBox_DataRequested(string text)
        {
            // Surrounding whitespace is trimmed before the view model's contact lookup.
            return await ViewModel.GetContactList(text.Trim());
        }

        public object FooterContent
        {
            get { return GetValue(FooterContentProperty); }
            set { SetValue(FooterContentProperty, value); }
        }

        private static void OnFooterContentPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ShareControl shareControl)
                shareControl.FooterContent = e.NewValue;
        }
        public bool ShowAddressBook
        {
            get => (bool)GetValue(ShowAddressBookProperty);
            set => SetValue(ShowAddressBookProperty, value);
        }
    }
}
