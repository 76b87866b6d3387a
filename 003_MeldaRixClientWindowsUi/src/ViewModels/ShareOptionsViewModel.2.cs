/*
 * Holds the editable share settings for one send or link action and turns them back into a
 * ShareOptions snapshot. Load empties the option lists, records the send and action types, copies
 * the incoming ShareOptions into the properties and then raises a change notice for every property
 * so the view rebinds. Derived flags such as RequireLoginOnDownload, EnableLinkToLatest and the
 * Show properties read SendType, ShareActionType, the selected access right and the stored account
 * preferences, which is why several setters raise notices for properties other than their own.
 * GetCurrentShareOptions reads the current state back, including the option lists and preferences
 * that Load stored.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Services.Share;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MeldaRix.Client.Windows.Ui.Resources;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.MvvmLight.Command;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class ShareOptionsViewModel : SFViewModelBase
    {
        /// <summary>
        /// Set only in LoadOptions; while it is null, each preference check here (== true, != true,
        /// ?? false) treats the preference as off.
        /// </summary>
        private AccountPreferences userAccountPreferences;
        public ObservableCollection<ShareExpiration> ExpirationOptions { get; } =
            new ObservableCollection<ShareExpiration>();

        public ObservableCollection<ShareAccessRight> AccessRights { get; } = new ObservableCollection<ShareAccessRight>();
        public ObservableCollection<ShareAccessLevel> AccessLevels { get; } =
            new ObservableCollection<ShareAccessLevel>();

        /// <summary>
        /// Assigned to MaxDownloadOptions by every Load; since it is one static array, all
        /// instances show the same list.
        /// </summary>
        public static readonly int[] DefaultMaxDownloadOptions = new[] { -1, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };

        public ShareOptionsViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }

        public void Load(SendType sendType, ShareActionType shareActionType, ShareOptions shareOptions)
        {
            // IsBusy covers the whole reload, and IsLoaded becomes true only after the first full
            // load has finished.
            IsBusy = true;
            UnloadOptions();

            // SendType and ShareActionType must be set before LoadOptions, because the
            // RequireRecipientLogin setter, RequireLoginOnUpload and ShowWhoCanAccessLinkOption
            // all read them while options are copied in.
            SendType = sendType;
            ShareActionType = shareActionType;
            LoadOptions(shareOptions);
            // Properties such as NotifyMeHeader and ExpireOptionsLabel have no notice of their
            // own, so this blanket notice is what refreshes them after SendType changes.
            UpdateViewBinding();
            IsBusy = false;
            IsLoaded = true;
        }

        public ShareOptions GetCurrentShareOptions()
        {
            // ExpirationDays is null when no expiration option is selected.
            var shareOptions = new ShareOptions
            {
                NotifyMeOnDownload = NotifyMe,
                ExpirationDays = SelectedExpirationOption?.ExpirationDays,
                RequireRecipientLogin = RequireRecipientLogin,
                SendMeACopy = SendMeACopy,
                MaxDownloads = MaxDownloads,
                LinkToLatest = LinkToLatest,
                EffectiveLinkToLatest = EffectiveLinkToLatest,
                EncryptEmail = EncryptEmail,
                SendAnonymous = SendAnonymous,
                ShareAccessRight = SelectedAccessRight
            };

            // Outside link mode the access level is left at whatever a new ShareOptions holds.
            if (ShowWhoCanAccessLinkOption)
            {
                shareOptions.ShareAccessLevel = SelectedAccessLevel;
            }

            // The option lists go back with the snapshot so that a later Load of it can rebuild
            // the same choices, since LoadOptions reads both lists.
            shareOptions.ShareAccessRights.AddRange(AccessRights);
            shareOptions.ShareExpireOptions.AddRange(ExpirationOptions);
            shareOptions.UserAccountPreferences = userAccountPreferences;

            return shareOptions;
        }

        public SendType SendType { get; private set; }

        private ShareActionType shareActionType;

        public ShareActionType ShareActionType
        {
            get => shareActionType;
            set
            {
                // Five derived properties read ShareActionType, so each gets a notice along with
                // the property itself.
                if (!shareActionType.Equals(value))
                {
                    shareActionType = value;
                    OnPropertyChanged("EnableEncryptedEmail");
                    OnPropertyChanged("ShowRecipientLoginOption");
                    OnPropertyChanged("ShowWhoCanAccessLinkOption");
                    OnPropertyChanged("RequireRecipientLoginHeader");
                    OnPropertyChanged("ShowSendMeCopyOption");
                    OnPropertyChanged("ShareActionType");
                }
            }
        }

        private bool sendMeACopy;

        public bool SendMeACopy
        {
            get => sendMeACopy;
            set
            {
                if (sendMeACopy != value)
                {
                    sendMeACopy = value;
                    OnPropertyChanged("SendMeACopy");
                }
            }
        }

        private bool notifyme;

        public bool NotifyMe
        {
            get => notifyme;
            set
            {
                if (notifyme != value)
                {
                    notifyme = value;
                    OnPropertyChanged("NotifyMe");
                }
            }
        }

        private bool sendAnonymous;

        public bool SendAnonymous
        {
            get => sendAnonymous;
            set
            {
                if (sendAnonymous != value)
                {
                    sendAnonymous = value;
                    OnPropertyChanged("SendAnonymous");
                }
            }
        }

        private bool requireRecipientLogin;

        public bool RequireRecipientLogin
        {
            get => requireRecipientLogin;
            // This allows the user to override "require login" on (should not be able to disable require login).
            set
            {
                // Login can only be turned on here, never forced off: for a request the upload
                // preference wins, otherwise a watermarked access right or the download preference
                // does. Example: SendFile with ViewWatermarked selected, setting false still
                // stores true.
                if (SendType == SendType.RequestItems)
                {
                    value = RequireLoginOnUpload || value;
                }
                else
                {
                    value = RequireLoginOnDownload || value;
                }

                // Set raises the change notice only when the stored value actually changes.
                Set(ref requireRecipientLogin, value);
            }
        }

        public bool RequireLoginOnDownload
        {
            get
            {
                // A watermarked view or download right forces login whatever the account
                // preferences say; with no access right selected, only the preference decides.
                if (SelectedAccessRight?.AccessRightType.Enum == ShareAccessRightType.ViewWatermarked ||
                       SelectedAccessRight?.AccessRightType.Enum == ShareAccessRightType.DownloadWatermarked)
                {
                    return true;
                }
                return userAccountPreferences?.RequireLoginOnDownload == true;
            }
        }

        public bool RequireLoginOnUpload
        {
            get
            {
                // Only request-items sends can have login forced by the upload preference.
                if (SendType != SendType.RequestItems)
                {
                    return false;
                }

                return userAccountPreferences?.RequireLoginOnUpload == true;
            }
        }

        private ShareExpiration selectedExpirationOption;

        public ShareExpiration SelectedExpirationOption
        {
            get => selectedExpirationOption;
            set
            {
                if (selectedExpirationOption != value)
                {
                    selectedExpirationOption = value;
                    OnPropertyChanged("SelectedExpirationOption");
                }
            }
        }

        private ShareAccessLevel selectedAccessLevel;

        public ShareAccessLevel SelectedAccessLevel
        {
            get => selectedAccessLevel;
            set
            {
                if (!selectedAccessLevel.Equals(value))
                {
                    selectedAccessLevel = value;
                    OnPropertyChanged("SelectedAccessLevel");
                }
            }
        }

        private ShareAccessRight selectedAccessRight;

        public ShareAccessRight SelectedAccessRight
        {
            get => selectedAccessRight;
            set
            {
                // Set returns true only on a real change. Choosing a watermarked right then forces
                // RequireRecipientLogin on, but choosing a plain right afterwards leaves it on.
                if (Set("SelectedAccessRight", ref selectedAccessRight, value))
                {
                    OnPropertyChanged("RequireLoginOnDownload");
                    if (RequireLoginOnDownload)
                    {
                        RequireRecipientLogin = true;
                    }
                }
            }
        }

        private bool linkToLatest;

        public bool LinkToLatest
        {
            get => linkToLatest;
            set
            {
                if (linkToLatest != value)
                {
                    linkToLatest = value;
                    // EffectiveLinkToLatest is derived from LinkToLatest, so it is notified too.
                    OnPropertyChanged("EffectiveLinkToLatest");
                    OnPropertyChanged("LinkToLatest");
                }
            }
        }

        public bool EnableLinkToLatest
        {
            get
            {
                // All three must hold; with preferences not loaded, the FINRA check passes because
                // null != true.
                return SupportsSendByStream
                    && (SendType == SendType.SendFile || SendType == SendType.SendMixed)
                    && userAccountPreferences?.IsFINRA != true;
            }
        }

        private bool supportsSendByStream = true;
        public bool SupportsSendByStream
        {
            get => supportsSendByStream;
            set
            {
                // The two dependent notices are raised even when the value does not change.
                Set(ref supportsSendByStream, value);
                OnPropertyChanged("EnableLinkToLatest");
                OnPropertyChanged("EffectiveLinkToLatest");
            }
        }

        public bool EffectiveLinkToLatest
        {
            // A chosen LinkToLatest counts only while the option is enabled;
            // GetCurrentShareOptions sends both the raw and this effective value.
            get => LinkToLatest && EnableLinkToLatest;
        }

        private int maxDownloads;

        public int MaxDownloads
        {
            get => maxDownloads;
            set
            {
                if (maxDownloads != value)
                {
                    maxDownloads = value;
                    OnPropertyChanged("MaxDownloads");
                }
            }
        }

        private IEnumerable<int> maxDownloadOptions;

        public IEnumerable<int> MaxDownloadOptions
        {
            get => maxDownloadOptions;
            set
            {
                if (maxDownloadOptions != value)
                {
                    maxDownloadOptions = value;
                    OnPropertyChanged("MaxDownloadOptions");
                }
            }
        }

        public bool EnableEncryptedEmail
        {
            get
            {
                // Can't do email encryption in Link mode.
                if (ShareActionType == ShareActionType.Link)
                {
                    return false;
                }
                // Without loaded preferences, encryption stays disabled.
                return userAccountPreferences?.EnableEncryptedEmailForOutlookPlugin ?? false;
            }
        }

        private bool encryptEmail;

        public bool EncryptEmail
        {
            get => encryptEmail;
            set
            {
                if (encryptEmail != value)
                {
                    encryptEmail = value;
                    OnPropertyChanged("EncryptEmail");
                }
            }
        }

        public string NotifyMeHeader
        {
            get
            {
                // Requests notify on upload, all other send types on access.
                return SendType == SendType.RequestItems ? AppResources.MessageOptions_NotifyMeOnUpload : AppResources.MessageOptions_NotifyMeOnAccess;
            }
        }

        public string ExpireOptionsLabel
        {
            get
            {
                return SendType == SendType.RequestItems ? AppResources.MessageOptions_Expires : AppResources.MessageOptions_AccessExpires;
            }
        }

        public bool ShowRecipientLoginOption
        {
            get
            {
                // Never allow require login with link shares. This really exists as a fail safe because send to link should
                // hide the control (or set a fallback message if it's an IM file).
                if (ShareActionType == ShareActionType.Link)
                {
                    return false;
                }

                // Don't show require login if portal has RequireLoginOnUpload enabled.
                if (SendType == SendType.RequestItems && (userAccountPreferences?.RequireLoginOnUpload ?? false))
                {
                    return false;
                }

                return true;
            }
        }

        public bool ShowWhoCanAccessLinkOption => ShareActionType == ShareActionType.Link;

        public string RequireRecipientLoginHeader
        {
            get
            {
                // In link mode, requests get one copy-link header and file or mixed sends another;
                // any other send type, and every non-link action, falls back to the plain header.
                if (ShareActionType == ShareActionType.Link)
                {
                    if (SendType == SendType.RequestItems)
                    {
                        return AppResources.MessageOptions_RequireRecipientLoginCopyLink_Request;
                    }

                    if (SendType == SendType.SendFile || SendType == SendType.SendMixed)
                    {
                        return AppResources.MessageOptions_RequireRecipientLoginCopyLink_Send;
                    }
                }
                return AppResources.MessageOptions_RequireRecipientLogin;
            }
        }

        public bool ShowRecipientOptions => SendType != SendType.RequestItems;

        /// <summary>
        /// A choice of access right is only offered when there are at least two rights to pick
        /// from.
        /// </summary>
        private bool SupportsAccessRights => SendType == SendType.SendFile && AccessRights.Count > 1;

        /// <summary>
        /// Since SupportsAccessRights already requires SendFile, this is true only for SendFile
        /// with two or more access rights.
        /// </summary>
        public bool RecipientOptionsEnabled => SupportsAccessRights &&
                                               (SendType == SendType.SendFile || SendType == SendType.SendMixed);

        /// <summary>
        /// Encrypted email sends show the option even in link mode.
        /// </summary>
        public bool ShowSendMeCopyOption => SendType == SendType.EncryptedEmail || ShareActionType != ShareActionType.Link;

        public bool ShowMaxDownloadsOption => SendType != SendType.RequestItems;

        /// <summary>
        /// Empties the three lists before each Load so nothing from a previous load remains before
        /// they are filled again.
        /// </summary>
        private void UnloadOptions()
        {
            AccessRights.Clear();
            AccessLevels.Clear();
            ExpirationOptions.Clear();
        }

        private void LoadOptions(ShareOptions shareOptions)
        {
            // These six values are read with .Value and so must be present, unlike SendAnonymous,
            // which falls back to false.
            SendMeACopy = shareOptions.SendMeACopy.Value;
            NotifyMe = shareOptions.NotifyMeOnDownload.Value;
            // Preferences are stored before RequireRecipientLogin is set so that the setter's
            // preference checks see this load's values.
            userAccountPreferences = shareOptions.UserAccountPreferences;
            // This runs before SelectedAccessRight is set, so login is not yet forced by the
            // access right; that is forced later when the access right is selected.
            RequireRecipientLogin = shareOptions.RequireRecipientLogin.Value;
            MaxDownloads = shareOptions.MaxDownloads.Value;
            LinkToLatest = shareOptions.LinkToLatest.Value;
            EncryptEmail = shareOptions.EncryptEmail.Value;

            MaxDownloadOptions = DefaultMaxDownloadOptions;
            SendAnonymous = shareOptions.SendAnonymous ?? false;

            // Access levels are only filled in link mode, which relies on ShareActionType having
            // been set by Load beforehand.
            if (ShowWhoCanAccessLinkOption)
            {
                List<ShareAccessLevel> shareAccessLevels;
                // A missing access level becomes the enum's zero value.
                var shareOptionsAccessLevel = shareOptions.ShareAccessLevel.GetValueOrDefault();

                if (RequireLoginOnDownload)
                {
                    // Any stored level below RequireLoginClientAppRecipientStaff is raised to
                    // RequireLoginEmployeesOnly; a level at or above it is kept.
                    SelectedAccessLevel = shareOptionsAccessLevel < ShareAccessLevel.RequireLoginClientAppRecipientStaff ? ShareAccessLevel.RequireLoginEmployeesOnly : shareOptions.ShareAccessLevel.Value;

                    // Relies on the enum's numeric order: only levels above AllowAnyone are
                    // offered, and RequireLogin is left out.
                    shareAccessLevels = Enum.GetValues(typeof(ShareAccessLevel)).Cast<ShareAccessLevel>()
                        .Where(accessLevel => accessLevel > ShareAccessLevel.AllowAnyone && accessLevel != ShareAccessLevel.RequireLogin)
                        .ToList();
                }
                else
                {
                    // Filter out "Require Login"
                    shareAccessLevels = Enum.GetValues(typeof(ShareAccessLevel)).Cast<ShareAccessLevel>()
                        .Where(accessLevel => accessLevel != ShareAccessLevel.RequireLogin)
                        .ToList();
                    // Without forced login the stored level is kept as is.
                    SelectedAccessLevel = shareOptionsAccessLevel;
                }
                AccessLevels.SyncWith(shareAccessLevels);
            }
            AccessRights.SyncWith(shareOptions.ShareAccessRights);
            SelectedAccessRight = shareOptions.ShareAccessRight; // always set this after the SyncWith above otherwise it nulls out.

            ExpirationOptions.SyncWith(shareOptions.ShareExpireOptions);
            int? shareExpirationDays = shareOptions.ExpirationDays;

            // Picks the option whose ExpirationDays equals the stored days; with no match the
            // selection is null.
            SelectedExpirationOption = ExpirationOptions.FirstOrDefault(x => x.ExpirationDays == shareExpirationDays);
            // Set last; its setter notifies EnableLinkToLatest and EffectiveLinkToLatest, which
            // depend on this flag.
            SupportsSendByStream = shareOptions.SupportsSendByStream;
        }

        private void UpdateViewBinding()
        {
            // An empty property name tells bindings that every property may have changed.
            OnPropertyChanged(string.Empty);
        }
    }
}
