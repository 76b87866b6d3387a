/*
 * Backs the share options panel. Load clears the previous option lists, records the folder and
 * items being shared and the send and action types, copies a ShareOptions into bindable
 * properties, then raises a change for every property. Several properties are derived from others
 * (required login, link-to-latest, max downloads), so their setters raise notifications for the
 * dependants. Changing the access right or edit permission rebuilds the list of allowed access
 * levels, which is filtered by conditions chosen from the folder's provider, required login and
 * account preferences. GetCurrentShareOptions reads the state back into a new ShareOptions.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class ShareOptionsViewModel : OptionsViewModelBase
    {
        /// <summary>
        /// Fallback folder for the provider check when the first shared item has no Folder parent;
        /// itemsSharing is read only for that check too.
        /// </summary>
        private Folder parent;
        private IList<Item> itemsSharing;

        private bool sendMeACopy, requireRecipientLogin;
        /// <summary>
        /// Starts true so link-to-latest can be enabled before any options are loaded; LoadOptions
        /// overwrites it.
        /// </summary>
        private bool supportsSendByStream = true;
        private ShareAccessRight selectedAccessRight;
        private bool linkToLatest;
        private ShareAccessLevel selectedAccessLevel;
        private int maxDownloads;
        private bool isEditPermissionSelected;
        private IEnumerable<int> maxDownloadOptions;
        private bool encryptEmail;

        /// <summary>
        /// Access levels offered for link sharing; UnloadOptions clears it and only
        /// UpdateAccessLevels refills it, so it stays empty for other action types.
        /// </summary>
        public ObservableCollection<ShareAccessLevel> AccessLevels { get; } =
            new ObservableCollection<ShareAccessLevel>();

        public ShareOptionsViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService,
                                     IIdentityService identityService, IItemShareService itemShareService)
            : base(appService, messenger, dispatcherService, identityService, itemShareService)
        {
        }


        public void Load(Folder parent, IList<Item> itemsSharing, SendType sendType, ShareActionType shareActionType, ShareOptions shareOptions)
        {
            IsBusy = true;

            // Clears the right, level and expiration lists and LoadedShareOptions so the SyncWith
            // calls in LoadOptions start from empty lists.
            UnloadOptions();

		    this.parent = parent;
		    this.itemsSharing = itemsSharing;
		    
            // SendType and ShareActionType must be set before LoadOptions, because the
            // RequireRecipientLogin and SelectedAccessRight setters and UpdateAccessLevels all
            // branch on them.
            SendType = sendType;
		    ShareActionType = shareActionType;

		    LoadOptions(shareOptions);

            // Many derived properties, such as ShowSendMeCopyOption and EnableEncryptedEmail,
            // raise no notifications of their own, so one change for every property refreshes them
            // after the load.
            UpdateViewBinding();

            IsBusy = false;
            IsLoaded = true;
        }

        public override ShareOptions GetCurrentShareOptions()
        {
            // While edit permission is selected, the editable MaxDownloads and LinkToLatest are
            // ignored and the loaded values are passed through, while the Effective values carry
            // what applies now: with EditOnline selected, EffectiveMaxDownloads is -1 and
            // EffectiveLinkToLatest is true.
            var currentShareOptions = new ShareOptions
            {
                NotifyMeOnDownload = NotifyMe,
                ExpirationDays = SelectedExpirationOption?.ExpirationDays,
                RequireRecipientLogin = RequireRecipientLogin,
                SendMeACopy = SendMeACopy,
                MaxDownloads = IsEditPermissionSelected ? LoadedShareOptions.MaxDownloads : MaxDownloads,
                LinkToLatest = IsEditPermissionSelected ? LoadedShareOptions.LinkToLatest : LinkToLatest,
                EffectiveLinkToLatest = EffectiveLinkToLatest,
                EffectiveMaxDownloads = EffectiveMaxDownloads,
                EncryptEmail = EncryptEmail,
                ShareAccessRight = SelectedAccessRight,
            };
            // The level is written only for link sharing, the only case in which the level list is
            // filled.
            if (ShowWhoCanAccessLinkOption)
            {
                currentShareOptions.ShareAccessLevel = SelectedAccessLevel;
            }
            // The available rights and expiration options are copied next to the selections, so
            // the result carries both the choices and what was chosen.
            currentShareOptions.ShareAccessRights.AddRange(AccessRights);
            currentShareOptions.ShareExpireOptions.AddRange(ExpirationOptions);
            currentShareOptions.UserAccountPreferences = UserAccountPreferences;
            return currentShareOptions;
        }


        public bool SendMeACopy
        {
            get { return sendMeACopy; }
            set
            {
                if (sendMeACopy == value) return;
                sendMeACopy = value;
                OnPropertyChanged(nameof(SendMeACopy));
            }
        }

        public override string NotifyMeHeader => SendType == SendType.RequestItems
            ? AppResources.MessageOptions_NotifyMeOnUpload
            : AppResources.MessageOptions_NotifyMeOnAccess;

        public override bool RequireRecipientLogin
        {
            get { return requireRecipientLogin; }
            set
            {
                // A required login cannot be turned off: for a send with RequireLoginOnDownload
                // true, setting false still stores true. When nothing is required, the value is
                // kept as given.
                value = SendType == SendType.RequestItems
                    ? RequireLoginOnUpload || value
                    : RequireLoginOnDownload || value;
                Set(ref requireRecipientLogin, value);
            }
        }

        public override bool RequireLoginOnDownload
        {
            get
            {
                // Watermarked view or download rights always require login. Otherwise edit
                // permission does, and then the account preference decides, with a missing
                // preference counting as not required.
                var access = SelectedAccessRight?.AccessRightType.Enum;

                if (access == ShareAccessRightType.ViewWatermarked ||
                    access == ShareAccessRightType.DownloadWatermarked)
                {
                    return true;
                }

                return IsEditPermissionSelected
                    || UserAccountPreferences?.RequireLoginOnDownload == true;
            }
        }

        public override bool RequireLoginOnUpload => SendType == SendType.RequestItems
            && UserAccountPreferences?.RequireLoginOnUpload == true;

        public override ShareAccessRight SelectedAccessRight
        {
            get { return selectedAccessRight; }
            set
            {
                // Set returns true only on a change, so the dependants below are recomputed only
                // when the right actually changes.
                if (Set(ref selectedAccessRight, value))
                {
                    OnPropertyChanged(nameof(RequireLoginOnDownload));
                    if (SendType != SendType.RequestItems)
                    {
                        // IsEditPermissionSelected is updated first because RequireLoginOnDownload
                        // reads it. The login flag is then assigned the required value, and since
                        // the setter ORs with that same value, the flag ends up exactly equal to
                        // it, replacing any earlier choice. Request-items sends skip both steps.
                        IsEditPermissionSelected = selectedAccessRight?.AccessRightType == ShareAccessRightType.EditOnline;
                        RequireRecipientLogin = RequireLoginOnDownload;
                    }
                }
            }
        }

        public override bool LinkToLatest
        {
            get { return linkToLatest; }
            set
            {
                if (linkToLatest == value) return;
                linkToLatest = value;
                // EffectiveLinkToLatest depends on this value, so both are raised.
                OnPropertyChanged(nameof(EffectiveLinkToLatest));
                OnPropertyChanged(nameof(LinkToLatest));
            }
        }

        /// <summary>
        /// Needs send-by-stream support, a mixed or encrypted send, no FINRA flag on the account (a
        /// missing preference passes) and no edit permission.
        /// </summary>
        public override bool EnableLinkToLatest => SupportsSendByStream
                                         && (SendType == SendType.SendMixed || SendType == SendType.SendEncrypted)
                                         && UserAccountPreferences?.IsFINRA != true
                                         && !IsEditPermissionSelected;

        public override ShareAccessLevel SelectedAccessLevel
        {
            get { return selectedAccessLevel; }
            set
            {
                // ShareAccessLevel is an enum, so Equals compares values.
                if (selectedAccessLevel.Equals(value)) return;
                selectedAccessLevel = value;
                OnPropertyChanged(nameof(SelectedAccessLevel));
            }
        }

        public override bool SupportsSendByStream
        {
            get { return supportsSendByStream; }
            set
            {
                // The derived notifications are raised even when Set finds the value unchanged.
                Set(ref supportsSendByStream, value);
                OnPropertyChanged(nameof(EnableLinkToLatest));
                OnPropertyChanged(nameof(EffectiveLinkToLatest));
            }
        }

        public bool ShowWhoCanAccessLinkOption => ShareActionType == ShareActionType.Link;

        /// <summary>
        /// Edit permission forces true regardless of the stored flag. Otherwise the flag counts
        /// only while the option is enabled, so LinkToLatest true with a request-items send gives
        /// false.
        /// </summary>
        public override bool EffectiveLinkToLatest => (LinkToLatest && EnableLinkToLatest) || IsEditPermissionSelected;

        /// <summary>
        /// Edit permission replaces the chosen download limit with -1.
        /// </summary>
        public override int EffectiveMaxDownloads => IsEditPermissionSelected ? -1 : MaxDownloads;

        public override int MaxDownloads
        {
            get { return maxDownloads; }
            set
            {
                if (maxDownloads == value) return;
                maxDownloads = value;
                OnPropertyChanged(nameof(EffectiveMaxDownloads));
                OnPropertyChanged(nameof(MaxDownloads));
            }
        }

        public override IEnumerable<int> MaxDownloadOptions
        {
            get { return maxDownloadOptions; }
            set
            {
                // Compared by reference, so a new sequence holding the same numbers still raises a
                // change.
                if (ReferenceEquals(maxDownloadOptions, value)) return;
                maxDownloadOptions = value;
                OnPropertyChanged(nameof(MaxDownloadOptions));
            }
        }

        /// <summary>
        /// Needs a non-default action type and the account's encrypted-email-for-Outlook
        /// preference; a missing preference disables it.
        /// </summary>
        public bool EnableEncryptedEmail => ShareActionType != default(ShareActionType) &&
                                            UserAccountPreferences?.EnableEncryptedEmailForOutlookPlugin == true;

        public bool EncryptEmail
        {
            get { return encryptEmail; }
            set
            {
                if (encryptEmail == value) return;
                encryptEmail = value;
                OnPropertyChanged(nameof(EncryptEmail));
            }
        }

        public override bool ShowRecipientOptions => SendType != SendType.RequestItems;

        public override bool IsEditPermissionSelected
        {
            get { return isEditPermissionSelected; }

            set
            {
                // A change moves RequireLoginOnDownload, which decides whether the required-login
                // filters apply, so the level list is rebuilt around the current level.
                if (Set(ref isEditPermissionSelected, value))
                {
                    OnPropertyChanged(nameof(EnableLinkToLatest));
                    OnPropertyChanged(nameof(EffectiveLinkToLatest));
                    OnPropertyChanged(nameof(ShowMaxDownloadsOption));
                    UpdateAccessLevels(SelectedAccessLevel);
                }
            }
        }

        /// <summary>
        /// A single available right leaves nothing to choose, so recipient options stay disabled.
        /// </summary>
        private bool SupportsAccessRights => AccessRights.Count > 1;
        public override bool RecipientOptionsEnabled => SupportsAccessRights && (SendType == SendType.SendEncrypted || SendType == SendType.SendMixed);

        public bool ShowSendMeCopyOption => SendType == SendType.EncryptedEmail || ShareActionType != default(ShareActionType);

        public override bool ShowMaxDownloadsOption => SendType != SendType.RequestItems && !IsEditPermissionSelected;

        protected override void UnloadOptions()
        {
            AccessRights.Clear();
            AccessLevels.Clear();
            ExpirationOptions.Clear();

            // The access level filters dereference LoadedShareOptions, so UpdateAccessLevels must
            // not run again until LoadOptions has set it.
            LoadedShareOptions = null;
        }

        protected override void LoadOptions(ShareOptions shareOptions)
        {
            // Assigned first because UpdateAccessLevels below reaches filters that read
            // LoadedShareOptions.UserAccountPreferences.
            LoadedShareOptions = shareOptions;
            SendMeACopy = shareOptions.SendMeACopy.Value;
            NotifyMe = shareOptions.NotifyMeOnDownload.Value;
            // Preferences are set before RequireRecipientLogin because its setter consults
            // RequireLoginOnDownload and RequireLoginOnUpload, which read them.
            UserAccountPreferences = shareOptions.UserAccountPreferences;
            RequireRecipientLogin = shareOptions.RequireRecipientLogin.Value;
            MaxDownloads = shareOptions.MaxDownloads.Value;
            LinkToLatest = shareOptions.LinkToLatest.Value;
            EncryptEmail = shareOptions.EncryptEmail.Value;

            MaxDownloadOptions = DefaultMaxDownloadOptions;

            // Levels are built before the right is selected. If that selection changes edit
            // permission, the IsEditPermissionSelected setter rebuilds them with the new login
            // requirement.
            UpdateAccessLevels(shareOptions.ShareAccessLevel);
            AccessRights.SyncWith(shareOptions.ShareAccessRights);
            SelectedAccessRight = shareOptions.ShareAccessRight;

            ExpirationOptions.SyncWith(shareOptions.ShareExpireOptions);
            var shareExpirationDays = shareOptions.ExpirationDays;
            // Matched by expiration days; when no option matches, the selection becomes null.
            SelectedExpirationOption =
                ExpirationOptions.FirstOrDefault(x => x.ExpirationDays == shareExpirationDays);

            // Set last, because its setter raises EnableLinkToLatest and EffectiveLinkToLatest,
            // which read values loaded above.
            SupportsSendByStream = shareOptions.SupportsSendByStream;
        }

        /// <summary>
        /// At most one group of filters applies, in this priority: a folder that isn't an MeldaRix
        /// provider, then a required login, then the account preferences. accessLevel may be moved
        /// to a level the chosen filters allow.
        /// </summary>
        protected void AddAccessLevelConditions(ref ShareAccessLevel accessLevel,
                                                List<System.Func<ShareAccessLevel, bool>> conditions)
        {
            if (TryAddConditionsForNonMeldaRixProviders(ref accessLevel, conditions))
                return;
            // The current RequireLoginOnDownload is passed in, so the chosen access right and edit
            // permission shape the list.
            if (TryAddConditionsForRequireLogin(ref accessLevel, conditions, RequireLoginOnDownload))
                return;
            // Last group, so its result is not needed.
            TryAddConditionsForAccountPreferences(ref accessLevel, conditions);
        }

        private bool TryAddConditionsForNonMeldaRixProviders(ref ShareAccessLevel accessLevel,
                                                              List<System.Func<ShareAccessLevel, bool>> conditions)
        {
            // Checks the first shared item's parent when that is a Folder, and the stored parent
            // otherwise. A provider folder leaves the decision to the other groups.
            if (CoreUtils.IsMeldaRixProvider(itemsSharing?.FirstOrDefault()?.Parent as Folder ?? parent))
            {
                return false;
            }

            // Login levels are not offered here, so a current level at or above
            // RequireLoginEmployeesAndClients in enum order falls back to Anonymous, and only
            // lower levels pass.
            if (accessLevel >= ShareAccessLevel.RequireLoginEmployeesAndClients)
            {
                accessLevel = ShareAccessLevel.Anonymous;
            }

            conditions.Add(x => x < ShareAccessLevel.RequireLoginEmployeesAndClients);
            return true;
        }

        protected override void UpdateAccessLevels(ShareAccessLevel? currentAccessLevel)
        {
            // Only link sharing shows the level choice; otherwise the list and the selection are
            // left untouched.
            if (ShowWhoCanAccessLinkOption)
            {
                // Every list excludes RequireLogin, and the chosen group adds further conditions.
                var conditions = new List<System.Func<ShareAccessLevel, bool>>
                {
                    accessLevel => accessLevel != ShareAccessLevel.RequireLogin
                };
                // With no current level, the enum's default value is the starting point.
                var accessLevelValue = currentAccessLevel ?? default;
                AddAccessLevelConditions(ref accessLevelValue, conditions);

                // A level is offered only if it passes every condition. For example, with login
                // required, employee links on, employee-and-client links off and a start of
                // Anonymous, the start moves to RequireLoginEmployeesOnly. The list then keeps the
                // levels at or above RequireLoginEmployeesAndClients other than that level itself
                // and RequireLogin.
                var supportedAccessLevels = System.Enum.GetValues(typeof(ShareAccessLevel))
                                                     .Cast<ShareAccessLevel>()
                                                     .Where(accessLevel =>
                                                     {
                                                         foreach (var condition in conditions)
                                                         {
                                                             if (!condition(accessLevel))
                                                             {
                                                                 return false;
                                                             }
                                                         }

                                                         return true;
                                                     }).ToList();
                // AccessLevels has no setter, so the bound collection instance is kept. The
                // possibly moved level is selected afterwards.
                AccessLevels.SyncWith(supportedAccessLevels);
                SelectedAccessLevel = accessLevelValue;
            }
        }

        protected bool TryAddConditionsForRequireLogin(ref ShareAccessLevel accessLevel,
                                                       List<System.Func<ShareAccessLevel, bool>> conditions,
                                                       bool requireLogin)
        {
            if (!requireLogin)
            {
                return false;
            }

            // A missing preference counts as disabled.
            var enableEmployeeLoginShareLinks = LoadedShareOptions.UserAccountPreferences.EnableEmployeeLoginShareLinks == true;
            var enableEmployeeAndClientLoginShareLinks = LoadedShareOptions.UserAccountPreferences.EnableEmployeeAndClientLoginShareLinks == true;

            if (!enableEmployeeLoginShareLinks && !enableEmployeeAndClientLoginShareLinks)
            {
                // With both login link kinds off, no level is left to offer, and the exception can
                // surface from Load or from the access-right and edit-permission setters.
                throw new System.InvalidOperationException("Get/Request a link feature is disabled for this account. No access levels available.");
            }

            // A level below the login levels is moved up, preferring RequireLoginEmployeesOnly
            // when employee links are on; a level already at or above them is kept.
            if (accessLevel < ShareAccessLevel.RequireLoginEmployeesAndClients)
            {
                accessLevel = enableEmployeeLoginShareLinks
                                  ? ShareAccessLevel.RequireLoginEmployeesOnly
                                  : ShareAccessLevel.RequireLoginEmployeesAndClients;
            }

            // Only login levels remain, minus whichever kind the account disables.
            conditions.Add(x => x >= ShareAccessLevel.RequireLoginEmployeesAndClients);

            if (!enableEmployeeLoginShareLinks)
            {
                conditions.Add(x => x != ShareAccessLevel.RequireLoginEmployeesOnly);
            }

            if (!enableEmployeeAndClientLoginShareLinks)
            {
                conditions.Add(x => x != ShareAccessLevel.RequireLoginEmployeesAndClients);
            }
            return true;
        }

        protected bool TryAddConditionsForAccountPreferences(ref ShareAccessLevel accessLevel,
                                                             List<System.Func<ShareAccessLevel, bool>> conditions)
        {
            var enableEmployeeLoginShareLinks = LoadedShareOptions.UserAccountPreferences.EnableEmployeeLoginShareLinks == true;
            var enableEmployeeAndClientLoginShareLinks = LoadedShareOptions.UserAccountPreferences.EnableEmployeeAndClientLoginShareLinks == true;
            var conditionsAdded = false;

            // A disabled login level falls back to Anonymous; for example,
            // RequireLoginEmployeesOnly with employee links off becomes Anonymous. All other
            // levels pass unchanged.
            accessLevel = accessLevel switch
            {
                ShareAccessLevel.RequireLoginEmployeesAndClients when !enableEmployeeAndClientLoginShareLinks => ShareAccessLevel.Anonymous,
                ShareAccessLevel.RequireLoginEmployeesOnly when !enableEmployeeLoginShareLinks => ShareAccessLevel.Anonymous,
                _ => accessLevel
            };

            if (!enableEmployeeLoginShareLinks)
            {
                conditions.Add(x => x != ShareAccessLevel.RequireLoginEmployeesOnly);
                conditionsAdded = true;
            }

            if (!enableEmployeeAndClientLoginShareLinks)
            {
                conditions.Add(x => x != ShareAccessLevel.RequireLoginEmployeesAndClients);
                conditionsAdded = true;
            }

            // True when at least one kind was excluded; no condition is added when both kinds are
            // on.
            return conditionsAdded;
        }

        protected override ShareOptions UpdateOptionsForShareByLinkIfNecessary(ShareOptions shareOptions)
        {
            // Copy the same changes over for options that would trigger save
            if (ShowWhoCanAccessLinkOption)
            {
                shareOptions.ShareAccessLevel = SelectedAccessLevel;
            }

            // The same instance that was passed in is changed and returned.
            return shareOptions;
        }

        protected void UpdateViewBinding()
        {
            // An empty property name is the INotifyPropertyChanged convention for all properties
            // having changed.
            OnPropertyChanged(string.Empty);
        }
    }
}
