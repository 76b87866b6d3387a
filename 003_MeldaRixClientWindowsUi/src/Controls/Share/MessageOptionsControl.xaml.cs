/*
 * Lets the user edit the send options for a share and then keep or discard the edits. Load fetches
 * the options view model, sets its send and action type, hides the encryption option where it does
 * not apply, makes it the DataContext and copies its options into a separate snapshot. While the
 * control is shown, changes to the view model's properties rerun UpdateControlElements and
 * UpdateBindings, which set visibility, enabled state and labels per send type.
 * ApplyMessageOptions refreshes the snapshot, RevertMessageOptions copies it back and SaveAsync
 * stores it as the user's default, so Load must run before any of them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Factories;
using MeldaRix.Client.Helpers;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.V4.Api.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    /// <summary>
    /// Control containing all Send options available such as "expires", "require login", "encrypt", etc.
    /// </summary>
    public partial class MessageOptionsControl : UserControl
    {
        public static readonly DependencyProperty HeaderStyleProperty =
            DependencyProperty.Register("HeaderStyle", typeof(Style), typeof(MessageOptionsControl), new PropertyMetadata(null));

        /// <summary>
        /// True if this control is for a FileBox destination
        /// </summary>
        public static readonly DependencyProperty IsFileBoxDestinationProperty =
            DependencyProperty.Register("IsFileBoxDestination", typeof(bool), typeof(MessageOptionsControl), new PropertyMetadata(false, IsFileBoxDestination_OnChanged));

        private ShareBaseViewModel shareViewModel;

        /// <summary>
        /// Save off the view model before load so we can save if user views but doesn't change.
        /// This needs to be a clone otherwise nothing will be saved.
        /// </summary>
        private LocalSendMessageOptionsViewModel savedViewModel;

        /// <summary>
        /// Copy of the sending type,this obj passed when called Load().
        /// </summary>
        private SendType copyOfSendType;

        /// <summary>
        /// Copy of the Expiration option, saved when the options are applied.
        /// </summary>
        private ShareExpiration copyOfShareExpiration;

        /// <summary>
        /// Flag determines copy link share type during management.
        /// </summary>
        private bool isCopyLink;

        /// <summary>
        /// Raised at the end of Load, after the view model is assigned and the snapshot is taken,
        /// but before control states are updated.
        /// </summary>
        public event EventHandler ViewModelLoaded;

        /// <summary>
        /// Raised from Unloaded, and only when a view model is attached.
        /// </summary>
        public event EventHandler ViewModelUnloaded;

        /// <summary>
        /// Setting a non-null value calls OverrideOptionsIfNecessary at once; Load and
        /// RevertMessageOptions call it again after options are loaded or restored, so the
        /// overrides are reapplied on top of those values.
        /// </summary>
        public ShareBaseViewModel ShareViewModel
        {
            get => shareViewModel;
            set
            {
                shareViewModel = value;
                shareViewModel?.OverrideOptionsIfNecessary();
            }
        }

        /// <summary>
        /// Inits the control.
        /// </summary>
        public MessageOptionsControl()
        {
            InitializeComponent();
            Unloaded += MessageOptionsControl_Unloaded;
            DataContextChanged += MessageOptionsControl_DataContextChanged;

            // Falls back to the DefaultHeaderStyle resource when InitializeComponent set no style;
            // FindResource throws if that key cannot be found.
            if (HeaderStyle is null)
            {
                HeaderStyle = FindResource("DefaultHeaderStyle") as Style;
            }
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old DataContext to the new one, so only
        /// the current view model drives this control.
        /// </summary>
        private void MessageOptionsControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is SendMessageOptionsViewModel oldValue)
            {
                oldValue.PropertyChanged -= ViewModel_PropertyChanged;
            }

            if (ViewModel is not null)
            {
                // Removing first keeps the handler from being attached twice, because removing a
                // handler that is not attached does nothing.
                ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
                ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
        }

        private void MessageOptionsControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel is not null)
            {
                ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
                ViewModelUnloaded?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets or sets the ViewModel.
        /// </summary>
        /// <value>
        /// The ViewModel.
        /// </value>
        public SendMessageOptionsViewModel ViewModel
        {
            get => DataContext as SendMessageOptionsViewModel;
            set => DataContext = value;
        }

        /// <summary>
        /// Loads the message options.
        /// </summary>
        /// <param name="sendType">The type of send.</param>
        /// <param name="hideEncryptionOption">Flag to hide encryption option for the destination.</param>
        /// <param name="messageOptions">Set a specific instance of message options.</param>
        public async Task Load(SendType sendType, bool isCopyLink, bool hideEncryptionOption = false, SendMessageOptionsViewModel messageOptions = null)
        {
            // Kept so ViewModel_PropertyChanged can work out SendType again when EncryptEmail
            // toggles, and so UpdateControlElements can pick copy-link labels.
            this.copyOfSendType = sendType;
            this.isCopyLink = isCopyLink;

            // With no instance passed, the shared options view model from the service container is
            // used.
            messageOptions ??= Ioc.ViewModelService.SendMessageOptions;

            await messageOptions.LoadAsync();

            // Runs after LoadAsync so the loaded values do not replace the overrides.
            shareViewModel?.OverrideOptionsIfNecessary();

            messageOptions.SendType = sendType;

            messageOptions.ShareActionType = isCopyLink ? ShareActionType.GetLink : ShareActionType.Send;
            // Example: SendFile, not copy link, encryption not hidden and EncryptEmail true gives
            // SendType EncryptedEmail. For RequestItems, copy link or hidden encryption, the
            // encryption control is collapsed and SendType stays as passed, even when EncryptEmail
            // is true.
            if (sendType == SendType.RequestItems || isCopyLink || hideEncryptionOption)
            {
                this.EEControl.Visibility = Visibility.Collapsed;
            }
            else if (messageOptions.EncryptEmail)
            {
                {
                    messageOptions.SendType = SendType.EncryptedEmail;
                }
            }

            // Setting this assigns DataContext, which subscribes ViewModel_PropertyChanged through
            // DataContextChanged.
            this.ViewModel = messageOptions;

            // Save off copy in case they decide to view and not change
            this.savedViewModel = new LocalSendMessageOptionsViewModel(
                this.ViewModel.AppService,
                Ioc.Messenger,
                Ioc.ServiceLocator.GetInstance<ILocalUserService>(),
                Ioc.DispatcherService,
                Ioc.ServiceLocator.GetInstance<MeldaRix.Client.Services.IIdentityService>());
            // The snapshot is a separate instance, so edits to ViewModel leave it unchanged until
            // ApplyMessageOptions copies them in.
            this.ViewModel.CopyOptionsTo(this.savedViewModel);

            this.ViewModelLoaded?.Invoke(this, EventArgs.Empty);

            // Runs last so elements and labels follow the final SendType.
            UpdateControlElements();
            UpdateBindings();
        }

        /// <summary>
        /// Stores the snapshot as the default, which holds the last applied or loaded values and
        /// not unapplied edits. It then clears the snapshot and resets the view model, so later
        /// calls do nothing until Load runs again.
        /// </summary>
        public async Task SaveAsync()
        {
            if (savedViewModel is not null)
            {
                await savedViewModel.MakeDefaultForUserAsync();
                savedViewModel = null;
                ViewModel.Reset();
            }
        }

        /// <summary>
        /// Gets or sets the header style.
        /// </summary>
        /// <value>The header style.</value>
        public Style HeaderStyle
        {
            get => (Style)GetValue(HeaderStyleProperty);
            set => SetValue(HeaderStyleProperty, value);
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Access right and send type changes affect only labels.
            if (e.PropertyName == nameof(SendMessageOptionsViewModel.SelectedAccessRight) || e.PropertyName == nameof(SendMessageOptionsViewModel.SendType))
            {
                this.UpdateBindings();
            }

            if (e.PropertyName == nameof(SendMessageOptionsViewModel.EncryptEmail))
            {
                // Applies the same rule as Load. Example: with copyOfSendType SendMixed and no
                // copy link, turning EncryptEmail on gives EncryptedEmail and turning it off
                // returns SendMixed. RequestItems or copy link always keeps copyOfSendType.
                ViewModel.SendType = this.copyOfSendType != SendType.RequestItems &&
                                     !this.isCopyLink &&
                                     this.ViewModel.EncryptEmail
                    ? SendType.EncryptedEmail
                    : this.copyOfSendType;
                this.UpdateControlElements();
                this.UpdateBindings();
            }

            // Toggling link-to-latest reruns the visibility and enabled logic.
            if (e.PropertyName == nameof(SendMessageOptionsViewModel.EnableLinkToLatest))
            {
                this.UpdateControlElements();
            }
        }

        public bool IsFileBoxDestination
        {
            get => (bool)GetValue(IsFileBoxDestinationProperty);
            set => SetValue(IsFileBoxDestinationProperty, value);
        }

        /// <summary>
        /// Shows the expiry help only while the destination is a FileBox.
        /// </summary>
        private static void IsFileBoxDestination_OnChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var messageOptionsControl = ((MessageOptionsControl)dependencyObject);
            if ((bool)args.NewValue)
            {
                messageOptionsControl.ExpireOptions.ShowHelp = true;
            }
            else
            {
                messageOptionsControl.ExpireOptions.ShowHelp = false;
            }
        }

        /// <summary>
        /// turns on and off control elements based on what the view model is set to reflect
        /// </summary>
        private void UpdateControlElements()
        {
            // Each case sets only some properties; the rest keep whatever value they last had.
            // Send types without a case change nothing.
            switch (ViewModel.SendType)
            {
                case SendType.RequestItems:
                    this.MaxDownloads.Visibility = Visibility.Collapsed;
                    this.SendMeACopy.Visibility  = isCopyLink ? Visibility.Collapsed : Visibility.Visible;
                    this.LinkToLatest.Visibility = Visibility.Collapsed;
                    this.RecipientsOptions.Visibility = Visibility.Collapsed;

                    // Outside copy-link mode, the login option is hidden when the account already
                    // requires login on upload, and break skips the header assignment.
                    if (isCopyLink is false)
                    {
                        if (ViewModel.IdentityService.AppUser.Account.Preferences.RequireLoginOnUpload == true)
                        {
                            this.RequireRecipientLogin.Visibility = Visibility.Collapsed;
                            break;
                        }
                    }

                    // Copy links get request-specific wording, while sends keep the standard
                    // label.
                    this.RequireRecipientLogin.Header = isCopyLink ? AppResources.MessageOptions_RequireRecipientLoginCopyLink_Request : AppResources.MessageOptions_RequireRecipientLogin;
                    break;
                case SendType.EncryptedEmail:
                    this.LinkToLatest.IsEnabled          = false;
                    this.RecipientsOptions.IsEnabled     = false;
                    this.RequireRecipientLogin.Header = AppResources.MessageOptions_RequireRecipientLogin;
                    break;

                case SendType.SendFile:
                case SendType.SendMixed:
                    this.LinkToLatest.IsEnabled      = true;
                    // Recipient options are enabled only when the view model supports access
                    // rights.
                    this.RecipientsOptions.IsEnabled = ViewModel.SupportsAccessRights;
                    this.SendMeACopy.Visibility      = isCopyLink ? Visibility.Collapsed : Visibility.Visible;
                    this.RequireRecipientLogin.Header = isCopyLink ? AppResources.MessageOptions_RequireRecipientLoginCopyLink_Send : AppResources.MessageOptions_RequireRecipientLogin;

                    break;
            }
        }

        /// <summary>
        /// This should set themes and other binding attributes so the user knows what they are doing.
        /// EX: Provide different descriptions visually for the same options based on the user's options.
        /// </summary>
        private void UpdateBindings()
        {
            if (ViewModel is not null)
            {
                // Requests get upload wording, and the send types get access wording for both the
                // notify header and the expiry label.
                switch (ViewModel.SendType)
                {
                    case SendType.RequestItems:
                        this.NotifyMe.Header         = AppResources.MessageOptions_NotifyMeOnUpload;
                        this.ExpireOptions.LabelText = AppResources.MessageOptions_Expires;
                        break;
                    case SendType.SendFile:
                    case SendType.SendMixed:
                    case SendType.EncryptedEmail:
                        this.NotifyMe.Header         = AppResources.MessageOptions_NotifyMeOnAccess;
                        this.ExpireOptions.LabelText = AppResources.MessageOptions_AccessExpires;
                        break;
                }
            }
        }

        /// <summary>
        /// Revert MessageOptions to original or last save state
        /// </summary>
        public void RevertMessageOptions()
        {
            // Restores the snapshot, then reapplies the share overrides on top of it.
            this.savedViewModel.CopyOptionsTo(this.ViewModel);
            this.ShareViewModel?.OverrideOptionsIfNecessary();

            // The expiration remembered by ApplyMessageOptions is restored only while the current
            // expiration list still contains it.
            if (this.copyOfShareExpiration != null && this.ViewModel.ExpirationOptions.Contains(this.copyOfShareExpiration))
            {
                this.ViewModel.SelectedExpirationOption = this.copyOfShareExpiration;
            }
        }

        public void ApplyMessageOptions()
        {
            // The reported flag is false for requests and true for the send types, paired with the
            // current ShareActionType.
            if (this.ViewModel.SendType == SendType.RequestItems)
            {
                ViewModel.AppService.ReportingService.SendEvent(EventAction.GetSaveMessageOptions(this.ViewModel.ShareActionType, false));
            }
            else
            {
                ViewModel.AppService.ReportingService.SendEvent(EventAction.GetSaveMessageOptions(this.ViewModel.ShareActionType, true));
            }

            // Refreshes the snapshot, so a later revert returns to these values and SaveAsync
            // stores them; the expiration is also kept apart for RevertMessageOptions.
            this.ViewModel.CopyOptionsTo(this.savedViewModel);
            this.copyOfShareExpiration = this.ViewModel.SelectedExpirationOption;
        }
    }
}
