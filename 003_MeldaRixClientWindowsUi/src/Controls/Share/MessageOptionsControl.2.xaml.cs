/*
 * Shows and edits the send options for a share, such as encryption, expiry, notifications and
 * recipient login, held in a view model that is the control's DataContext. Load fills that view
 * model, copies it into a saved snapshot, and sets which child elements are shown and what their
 * labels say. Later changes to SendType, access right, encryption or link-to-latest re-run those
 * updates. ApplyMessageOptions copies the edits into the snapshot and RevertMessageOptions copies
 * the snapshot back, so the snapshot always holds the last applied state. Load must run before
 * apply, revert or SaveAsync, and SaveAsync clears the snapshot.
 */
#region

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Sync;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Util;

#endregion

namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    /// <summary>
    ///     Interaction logic for MessageOptionsControl.xaml
    /// </summary>
    public partial class MessageOptionsControl : UserControl
    {
        /// <summary>
        /// Optional share view model, used here only to refresh its expiration options.
        /// </summary>
        private ShareBaseViewModel shareViewModel;

        /// <summary>
        /// Snapshot of the options as last loaded or applied; RevertMessageOptions restores from
        /// it, and SaveAsync sets it back to null.
        /// </summary>
        private LocalSendMessageOptionsViewModel savedViewModel;

        /// <summary>
        /// SendType passed to Load, kept so that turning encryption off can return to it instead of
        /// EncryptedEmail.
        /// </summary>
        private SendType copyOfSendType;

        /// <summary>
        /// Expiration selected at the last apply; null until ApplyMessageOptions runs.
        /// </summary>
        private ShareExpiration copyOfShareExpiration;

        /// <summary>
        /// True when Load was called for copying a link; this hides the encryption and
        /// send-me-a-copy options and changes the login header text.
        /// </summary>
        private bool isCopyLink;

        public event EventHandler ViewModelLoaded;

        public event EventHandler ViewModelUnloaded;

        /// <summary>
        /// A non-null value refreshes its expiration options as soon as it is set.
        /// </summary>
        public ShareBaseViewModel ShareViewModel
        {
            get => this.shareViewModel;
            set
            {
                this.shareViewModel = value;
                this.shareViewModel?.UpdateExpirationOptions();
            }
        }

        public MessageOptionsControl()
        {
            this.InitializeComponent();

            this.Unloaded += this.MessageOptionsControl_Unloaded;
            this.DataContextChanged += this.MessageOptionsControl_DataContextChanged;

            // Falls back to the DefaultHeaderStyle resource when no style was set; FindResource
            // throws if that key cannot be found.
            if (this.HeaderStyle == null)
            {
                this.HeaderStyle = this.FindResource("DefaultHeaderStyle") as Style;
            }
        }

        /// <summary>
        /// Moves the PropertyChanged handler from the old view model to the new one; removing
        /// before adding keeps exactly one subscription even if the handler was already attached.
        /// </summary>
        private void MessageOptionsControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is SendMessageOptionsViewModel oldViewModel)
            {
                oldViewModel.PropertyChanged -= this.ViewModel_PropertyChanged;
            }

            if (this.ViewModel != null)
            {
                this.ViewModel.PropertyChanged -= this.ViewModel_PropertyChanged;
                this.ViewModel.PropertyChanged += this.ViewModel_PropertyChanged;
            }
        }

        /// <summary>
        /// Stops this control from reacting to view model changes once unloaded; ViewModelUnloaded
        /// is raised only if a view model was present.
        /// </summary>
        private void MessageOptionsControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (this.ViewModel != null)
            {
                this.ViewModel.PropertyChanged -= this.ViewModel_PropertyChanged;
                this.ViewModelUnloaded?.Invoke(this, EventArgs.Empty);
            }
        }

        public SendMessageOptionsViewModel ViewModel
        {
            get => this.DataContext as SendMessageOptionsViewModel;
            set => this.DataContext = value;
        }

        /// <summary>
        /// SendType and ShareActionType are set after LoadAsync, so they reflect this call.
        /// Example: SendFile, not a copy link, EncryptEmail true gives SendType EncryptedEmail with
        /// the encryption control visible; RequestItems or a copy link collapses that control and
        /// keeps the given SendType.
        /// </summary>
        public async Task Load(SendType sendType, bool isCopyLink, bool hideEncryptionOption = false, SendMessageOptionsViewModel messageOptions = null)
        {
            this.copyOfSendType = sendType;
            this.isCopyLink = isCopyLink;

            if (messageOptions == null)
            {
                // Falls back to the shared SendMessageOptions from the view model service.
                messageOptions = Ioc.ViewModelService.SendMessageOptions;
            }

            await messageOptions.LoadAsync();

            this.shareViewModel?.UpdateExpirationOptions();

            messageOptions.SendType = sendType;
            messageOptions.ShareActionType = isCopyLink ? ShareActionType.CopyLink : ShareActionType.SendLink;

            if (sendType == SendType.RequestItems || isCopyLink || hideEncryptionOption)
            {
                this.EEControl.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (messageOptions.EncryptEmail)
                {
                    messageOptions.SendType = SendType.EncryptedEmail;
                }
            }

            // Setting ViewModel sets DataContext, which attaches the PropertyChanged handler
            // through the DataContextChanged handler.
            this.ViewModel = messageOptions;
            // The snapshot is a separate view model built from the same services, so edits to the
            // live one do not reach it until ApplyMessageOptions.
            this.savedViewModel = new LocalSendMessageOptionsViewModel(
                this.ViewModel.AppService,
                Ioc.Messenger,
                Ioc.ServiceLocator.GetInstance<ILocalUserService>(),
                Ioc.DispatcherService,
                Ioc.ServiceLocator.GetInstance<MeldaRix.Client.Services.IIdentityService>());

            this.ViewModel.CopyOptionsTo(this.savedViewModel);

            this.ViewModelLoaded?.Invoke(this, EventArgs.Empty);

            this.UpdateControlElements();
            this.UpdateBindings();
        }

        /// <summary>
        /// Does nothing when there is no snapshot, as before Load or on a second call; otherwise it
        /// calls MakeDefaultForUserAsync on the snapshot, drops it and resets the live view model.
        /// </summary>
        public async Task SaveAsync()
        {
            if (this.savedViewModel != null)
            {
                await this.savedViewModel.MakeDefaultForUserAsync();
                this.savedViewModel = null;
                this.ViewModel.Reset();
            }
        }

        public Style HeaderStyle
        {
            get => (Style)this.GetValue(HeaderStyleProperty);
            set => this.SetValue(HeaderStyleProperty, value);
        }

        public static readonly DependencyProperty HeaderStyleProperty =
            DependencyProperty.Register(nameof(HeaderStyle), typeof(Style), typeof(MessageOptionsControl));

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Access right and SendType changes only affect labels; an encryption toggle
            // recomputes SendType, e.g. SendFile with EncryptEmail true becomes EncryptedEmail,
            // false returns to SendFile, and RequestItems stays RequestItems.
            if (e.PropertyName == nameof(ViewModel.SelectedAccessRight) || e.PropertyName == nameof(ViewModel.SendType))
            {
                this.UpdateBindings();
            }
            else if (e.PropertyName == nameof(this.ViewModel.EncryptEmail))
            {
                // If we are uploading a Request Items, we should use that Send Type else use
                // the EncryptedEmail which allows for Uploading Files, Folders and Mixed uploads

                this.ViewModel.SendType = this.copyOfSendType != SendType.RequestItems && !this.isCopyLink && this.ViewModel.EncryptEmail ? SendType.EncryptedEmail : this.copyOfSendType;

                this.UpdateControlElements();
                this.UpdateBindings();
            }
            else if (e.PropertyName == nameof(this.ViewModel.EnableLinkToLatest))
            {
                this.UpdateControlElements();
            }
        }

        public bool IsFileBoxDestination
        {
            get => (bool)this.GetValue(IsFileBoxDestinationProperty);
            set => this.SetValue(IsFileBoxDestinationProperty, value);
        }

        public static readonly DependencyProperty IsFileBoxDestinationProperty = DependencyProperty.Register(
            nameof(IsFileBoxDestination),
            typeof(bool),
            typeof(MessageOptionsControl),
            new PropertyMetadata(false, IsFileBoxDestination_OnChanged));

        /// <summary>
        /// Copies the new value straight onto ExpireOptions.ShowHelp.
        /// </summary>
        private static void IsFileBoxDestination_OnChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var control = (MessageOptionsControl)dependencyObject;

            if ((bool)args.NewValue)
            {
                control.ExpireOptions.ShowHelp = true;
            }
            else
            {
                control.ExpireOptions.ShowHelp = false;
            }
        }

        /// <summary>
        /// Only the listed properties are set for each SendType, so a value set in one case stays
        /// until another case sets it; unlisted send types change nothing.
        /// </summary>
        private void UpdateControlElements()
        {
            switch (this.ViewModel.SendType)
            {
                case SendType.RequestItems:
                    this.MaxDownloads.Visibility = Visibility.Collapsed;
                    this.SendMeACopy.Visibility = this.isCopyLink ? Visibility.Collapsed : Visibility.Visible;
                    this.LinkToLatest.Visibility = Visibility.Collapsed;
                    this.RecipientsOptions.Visibility = Visibility.Collapsed;
                    // The login option is shown for a copy link or when the account does not
                    // require login on upload, a missing preference counting as false; otherwise
                    // it is collapsed.
                    if (this.isCopyLink || !this.ViewModel.IdentityService.AppUser.Account.Preferences.RequireLoginOnUpload.GetValueOrDefault())
                    {
                        this.RequireRecipientLogin.Header = this.isCopyLink ? AppResources.MessageOptions_RequireRecipientLoginCopyLink_Request : AppResources.MessageOptions_RequireRecipientLogin;
                    }
                    else
                    {
                        this.RequireRecipientLogin.Visibility = Visibility.Collapsed;
                    }
                    break;
                case SendType.EncryptedEmail:
                    // Encrypted email disables link-to-latest and the recipient options.
                    this.LinkToLatest.IsEnabled = false;
                    this.RecipientsOptions.IsEnabled = false;
                    this.RequireRecipientLogin.Header = AppResources.MessageOptions_RequireRecipientLogin;
                    break;
                case SendType.SendFile:
                case SendType.SendMixed:
                    // Recipient options are enabled only when the view model supports access
                    // rights.
                    this.RecipientsOptions.IsEnabled = this.ViewModel.SupportsAccessRights;
                    this.LinkToLatest.IsEnabled = true;
                    this.SendMeACopy.Visibility = this.isCopyLink ? Visibility.Collapsed : Visibility.Visible;
                    this.RequireRecipientLogin.Header = this.isCopyLink ? AppResources.MessageOptions_RequireRecipientLoginCopyLink_Send : AppResources.MessageOptions_RequireRecipientLogin;
                    break;
            }
        }

        /// <summary>
        /// Uses upload wording for requests and access wording for sends; does nothing without a
        /// view model.
        /// </summary>
        private void UpdateBindings()
        {
            if (this.ViewModel != null)
            {
                switch (this.ViewModel.SendType)
                {
                    case SendType.RequestItems:
                        this.NotifyMe.Header = AppResources.MessageOptions_NotifyMeOnUpload;
                        this.ExpireOptions.LabelText = AppResources.MessageOptions_Expires;
                        break;
                    case SendType.SendFile:
                    case SendType.SendMixed:
                    case SendType.EncryptedEmail:
                        this.NotifyMe.Header = AppResources.MessageOptions_NotifyMeOnAccess;
                        this.ExpireOptions.LabelText = AppResources.MessageOptions_AccessExpires;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Restores the snapshot into the live view model and refreshes the share's expiration
        /// options, then reselects the last applied expiration only if the refreshed list still
        /// contains it.
        /// </summary>
        public void RevertMessageOptions()
        {
            this.savedViewModel.CopyOptionsTo(this.ViewModel);
            this.ShareViewModel?.UpdateExpirationOptions();
            if (this.copyOfShareExpiration != null && this.ViewModel.ExpirationOptions.Contains(this.copyOfShareExpiration))
            {
                this.ViewModel.SelectedExpirationOption = this.copyOfShareExpiration;
            }
        }

        /// <summary>
        /// Reports the save with false for RequestItems and true for the other send types, then
        /// makes the current values the new snapshot and remembers the chosen expiration for later
        /// reverts.
        /// </summary>
        public void ApplyMessageOptions()
        {
            if (this.ViewModel.SendType == SendType.RequestItems)
            {
                this.ViewModel.AppService.ReportingService.SendEvent(EventAction.GetSaveMessageOptions(this.ViewModel.ShareActionType, false));
            }
            else
            {
                this.ViewModel.AppService.ReportingService.SendEvent(EventAction.GetSaveMessageOptions(this.ViewModel.ShareActionType, true));
            }

            this.ViewModel.CopyOptionsTo(this.savedViewModel);
            this.copyOfShareExpiration = this.ViewModel.SelectedExpirationOption;
        }
    }
}
