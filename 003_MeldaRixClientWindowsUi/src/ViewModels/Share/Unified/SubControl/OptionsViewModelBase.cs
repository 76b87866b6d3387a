/*
 * Holds the share-options choices (notification, expiration, recipient login, access right,
 * watermark, link-to-latest and download limit) for a share operation. LoadOptions fills them from
 * a ShareOptions, and GetCurrentShareOptions builds a new ShareOptions from them. Setters raise
 * change notifications for the computed properties that depend on them and then call virtual hooks
 * that subclasses override. Access rights are split into watermarked and plain lists.
 * DisplayAccessRights is rebuilt from one of those lists, filtered by what IItemShareService
 * reports for ItemsSharing. Reset clears the loaded lists and references.
 */
#region

using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.Share;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

#endregion

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    /// <summary>
    /// Event data whose OptionsUpdated flag tells a listener whether the options window closed with
    /// changes.
    /// </summary>
    public class OptionsWindowClosedEventArgs : EventArgs
    {
        public bool OptionsUpdated { get; set; }
    }

    public abstract class OptionsViewModelBase : SFViewModelBase
    {
        /// <summary>
        /// Choices offered for MaxDownloads. The leading -1 is the same value LoadOptions uses when
        /// no limit is loaded and that EffectiveMaxDownloads reports while edit permission is
        /// selected.
        /// </summary>
        public static readonly int[] DefaultMaxDownloadOptions = { -1, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };

        #region Fields

        protected AccountPreferences UserAccountPreferences;
        protected IItemShareService ItemShareService;
        /// <summary>
        /// Kept so UpdateOptionsForShareIfNecessary can return the loaded MaxDownloads and
        /// LinkToLatest unchanged while edit permission is selected.
        /// </summary>
        protected ShareOptions LoadedShareOptions;

        private ShareActionType shareActionType;
        protected SendType sendType;

        private bool notifyMe;
        private ShareExpiration selectedExpirationOption;

        private bool requireRecipientLogin;
        protected Folder Parent;
        protected IList<Item> ItemsSharing;

        private ShareAccessRight selectedAccessRight;
        private bool isEditPermissionSelected;
        private ShareAccessLevel selectedAccessLevel;

        private bool linkToLatest;
        private bool addWatermark;
        private int maxDownloads;
        private IEnumerable<int> maxDownloadOptions;
        #endregion Fields

        #region Properties
        public ObservableCollection<ShareExpiration> ExpirationOptions { get; } = new ObservableCollection<ShareExpiration>();
        /// <summary>
        /// ShowRecipientLoginOption and RequireRecipientLoginHeader are computed from this value,
        /// so both are re-announced when it changes.
        /// </summary>
        public ShareActionType ShareActionType
        {
            get { return shareActionType; }
            set
            {
                if (!shareActionType.Equals(value))
                {
                    shareActionType = value;
                    OnPropertyChanged(nameof(ShowRecipientLoginOption));
                    OnPropertyChanged(nameof(RequireRecipientLoginHeader));
                    OnPropertyChanged(nameof(ShareActionType));
                }
            }
        }
        public virtual SendType SendType
        {
            get => sendType;
            set
            {
                // Set returns true only when the value really changed, so the subclass hook runs
                // once per change.
                if (Set(nameof(SendType), ref sendType, value))
                {
                    UpdateParametersBySendType();
                }
            }
        }
        protected virtual void UpdateParametersBySendType()
        {
        }
        public bool NotifyMe
        {
            get => notifyMe;
            set
            {
                if (notifyMe != value)
                {
                    notifyMe = value;
                    OnPropertyChanged(nameof(NotifyMe));
                }
            }
        }
        public ShareExpiration SelectedExpirationOption
        {
            get => selectedExpirationOption;
            set
            {
                // Hooks run only on a real change: first the expiration-specific one, then the
                // general options-changed one.
                if (Set(nameof(SelectedExpirationOption), ref selectedExpirationOption, value))
                {
                    OnSelectedExpirationOptionChanged();
                    OnShareOptionsChanged();
                }
            }
        }
        /// <summary>
        /// Example: CopyLink always hides the option. RequestItems hides it when the account
        /// already forces login on upload. Every other case shows it.
        /// </summary>
        public bool ShowRecipientLoginOption
        {
            get
            {
                if (ShareActionType == ShareActionType.CopyLink)
                {
                    return false;
                }
                if (SendType == SendType.RequestItems)
                {
                    return !(UserAccountPreferences?.RequireLoginOnUpload ?? false);
                }
                return true;
            }
        }
        /// <summary>
        /// Only CopyLink gets a specific header, and only for RequestItems, Send or SendMixed.
        /// Other combinations fall back to the generic header.
        /// </summary>
        public string RequireRecipientLoginHeader
        {
            get
            {
                if (ShareActionType == ShareActionType.CopyLink)
                {
                    if ((SendType == SendType.RequestItems)) return AppResources.MessageOptions_RequireRecipientLoginCopyLink_Request;
                    if ((SendType == SendType.Send) || (SendType == SendType.SendMixed)) return AppResources.MessageOptions_RequireRecipientLoginCopyLink_Send;
                }
                return AppResources.MessageOptions_RequireRecipientLogin;
            }
        }
        public virtual string NotifyMeHeader
        {
            get
            {
                if (SendType == SendType.RequestItems)
                {
                    return AppResources.MessageOptions_NotifyMeOnUpload;
                }
                return AppResources.Share_NotifyMeOnAccess;
            }
        }
        public string ExpireOptionsLabel
        {
            get
            {
                if (SendType == SendType.RequestItems)
                {
                    return AppResources.MessageOptions_Expires;
                }
                return AppResources.MessageOptions_AccessExpires;
            }
        }
        /// <summary>
        /// Forced login for uploads applies only to RequestItems. It comes from the account
        /// preferences and is false when those are not loaded.
        /// </summary>
        public virtual bool RequireLoginOnUpload
        {
            get
            {
                if (SendType == SendType.RequestItems)
                {
                    return UserAccountPreferences?.RequireLoginOnUpload ?? false;
                }
                return false;
            }
        }
        /// <summary>
        /// Download login is forced when the selected right requires login, when it is editable, or
        /// when the account requires it. Any one of these is enough.
        /// </summary>
        public virtual bool RequireLoginOnDownload
        {
            get
            {
                return (SelectedAccessRight?.RequiresLogin == true
                    || SelectedAccessRight?.IsEditable == true)
                    || UserAccountPreferences?.RequireLoginOnDownload == true;
            }
        }
        /// <summary>
        /// The getter ORs the forced requirement with the user's stored flag, so it can read true
        /// after being set to false. Example: with RequireLoginOnDownload true, setting false
        /// stores false but still returns true, and GetCommonOptions sends true.
        /// </summary>
        public virtual bool RequireRecipientLogin
        {
            get
            {
                if (SendType == SendType.RequestItems)
                {
                    return RequireLoginOnUpload || requireRecipientLogin;
                }
                return RequireLoginOnDownload || requireRecipientLogin;
            }
            set
            {
                // OnAccessLevelChanged runs only when the stored user flag changes, not when the
                // forced part changes.
                if (Set(nameof(RequireRecipientLogin), ref requireRecipientLogin, value))
                {
                    OnAccessLevelChanged();
                }
            }
        }

        /// <summary>
        /// Every access right received in the loaded options, unfiltered. GetCommonOptions copies
        /// it back out.
        /// </summary>
        public ObservableCollection<ShareAccessRight> AccessRights { get; } = new ObservableCollection<ShareAccessRight>();

        /// <summary>
        /// The subset currently offered to the user. UpdateDisplayAccessRights rebuilds it.
        /// </summary>
        public ObservableCollection<ShareAccessRight> DisplayAccessRights { get; } = new ObservableCollection<ShareAccessRight>();


        /// <summary>
        /// Copies of the non-watermarked rights, with display text updated by UpdateAccessRights.
        /// </summary>
        private List<ShareAccessRight> SupportedAccessRights { get; } = new List<ShareAccessRight>();

        /// <summary>
        /// Copies of the watermarked rights. When this list is empty, EnableAddWatermark is false.
        /// </summary>
        protected List<ShareAccessRight> SupportedWatermarkAccessRights { get; } = new List<ShareAccessRight>();

        public virtual ShareAccessRight SelectedAccessRight
        {
            get => selectedAccessRight;
            set
            {
                // Order matters here. The login properties are re-announced first. Then
                // IsEditPermissionSelected is derived from the new right, which runs its own
                // cascade before the options and access-level hooks run.
                if (Set(nameof(SelectedAccessRight), ref selectedAccessRight, value))
                {
                    OnPropertyChanged(nameof(RequireLoginOnDownload));
                    OnPropertyChanged(nameof(RequireRecipientLogin));
                    // A null right counts as not editable.
                    IsEditPermissionSelected = SelectedAccessRight?.IsEditable == true;
                    OnShareOptionsChanged();
                    OnAccessLevelChanged();
                }
            }
        }

        public virtual bool IsEditPermissionSelected
        {
            get => isEditPermissionSelected;
            set
            {
                // Edit permission changes link-to-latest, max-downloads and watermark
                // availability. So those are re-announced, access levels are recalculated for the
                // current level, and the subclass hooks run.
                if (Set(ref isEditPermissionSelected, value, nameof(IsEditPermissionSelected)))
                {
                    OnPropertyChanged(nameof(EnableLinkToLatest));
                    OnPropertyChanged(nameof(EffectiveLinkToLatest));
                    OnPropertyChanged(nameof(ShowMaxDownloadsOption));
                    OnPropertyChanged(nameof(EnableAddWatermark));
                    UpdateAccessLevels(SelectedAccessLevel);
                    UpdateRelateParametersForEditPermission(value);
                    OnEffectiveLinkToLatestChanged();
                }
            }
        }
        protected virtual void UpdateRelateParametersForEditPermission(bool value)
        {
        }
        public virtual ShareAccessLevel SelectedAccessLevel
        {
            get => selectedAccessLevel;
            set
            {
                // Raises only its own notification and calls no hooks; subclasses that override
                // can add more.
                if (!selectedAccessLevel.Equals(value))
                {
                    selectedAccessLevel = value;
                    OnPropertyChanged(nameof(SelectedAccessLevel));
                }
            }
        }

        public virtual bool LinkToLatest
        {
            get => linkToLatest;
            set
            {
                // A change affects EffectiveLinkToLatest, so its hook runs before the general
                // options hook.
                if (Set(nameof(LinkToLatest), ref linkToLatest, value))
                {
                    OnEffectiveLinkToLatestChanged();
                    OnShareOptionsChanged();
                }
            }
        }

        /// <summary>
        /// Every condition must hold. Streaming must be supported, the type must be Send or
        /// SendMixed, the account must be neither FINRA nor archive, and edit permission must not
        /// be selected. Missing preferences count as neither.
        /// </summary>
        public virtual bool EnableLinkToLatest => SupportsSendByStream
                                                &&
                                                (SendType == SendType.SendMixed || SendType == SendType.Send)
                                                &&
                                                (UserAccountPreferences?.IsFINRA ?? false) == false
                                                &&
                                                (UserAccountPreferences?.IsArchiveAccount ?? false) == false
                                                &&
                                                IsEditPermissionSelected == false;

        /// <summary>
        /// Starts true, but LoadOptions replaces it with the loaded value, which defaults to false.
        /// </summary>
        private bool supportsSendByStream = true;
        public virtual bool SupportsSendByStream
        {
            get => supportsSendByStream;
            set
            {
                if (Set(nameof(SupportsSendByStream), ref supportsSendByStream, value))
                {
                    OnPropertyChanged(nameof(EnableLinkToLatest));
                    OnPropertyChanged(nameof(EffectiveLinkToLatest));
                    OnEffectiveLinkToLatestChanged();
                }
            }
        }

        public bool AddWatermark
        {
            get => addWatermark;
            set
            {
                // On a real change, the display list is rebuilt for the new watermark state, the
                // matching right is reselected, and access levels are recalculated.
                if (Set(ref addWatermark, value, nameof(AddWatermark)))
                {
                    UpdateAccessRightBasedOnWatermark(SelectedAccessRight);
                    UpdateAccessLevels(SelectedAccessLevel);
                }
            }
        }

        /// <summary>
        /// Stores the value and notifies, but skips the rebuild and reselection the AddWatermark
        /// setter does.
        /// </summary>
        protected void AddWatermarkWithoutUpdateParameters(bool value)
        {
            Set(nameof(AddWatermark), ref addWatermark, value);
        }

        public virtual bool EnableAddWatermark => SupportedWatermarkAccessRights.Any() && !isEditPermissionSelected;

        /// <summary>
        /// Edit permission forces this to true. Example: LinkToLatest false and edit selected gives
        /// true. LinkToLatest true with EnableLinkToLatest false and no edit gives false.
        /// </summary>
        public virtual bool EffectiveLinkToLatest => (LinkToLatest && EnableLinkToLatest) || IsEditPermissionSelected;

        public virtual int MaxDownloads
        {
            get => maxDownloads;
            set
            {
                if (maxDownloads != value)
                {
                    maxDownloads = value;
                    OnPropertyChanged(nameof(EffectiveMaxDownloads));
                    OnPropertyChanged(nameof(MaxDownloads));
                }
            }
        }

        /// <summary>
        /// While edit permission is selected, the user's limit is ignored and -1 is reported.
        /// </summary>
        public virtual int EffectiveMaxDownloads => IsEditPermissionSelected ? -1 : MaxDownloads;

        public virtual IEnumerable<int> MaxDownloadOptions
        {
            get => maxDownloadOptions;
            set
            {
                // Compares by reference, so assigning the same array again raises no notification.
                if (maxDownloadOptions != value)
                {
                    maxDownloadOptions = value;
                    OnPropertyChanged(nameof(MaxDownloadOptions));
                }
            }
        }

        /// <summary>
        /// Hidden for RequestItems and EncryptedEmail, and when there is no right to show.
        /// </summary>
        public virtual bool ShowRecipientOptions => SendType != SendType.RequestItems && sendType != SendType.EncryptedEmail && DisplayAccessRights.Count >= 1;

        /// <summary>
        /// Enabled only when there is more than one right to choose from.
        /// </summary>
        public virtual bool RecipientOptionsEnabled => DisplayAccessRights.Count > 1;

        public virtual bool ShowMaxDownloadsOption => SendType != SendType.RequestItems && !IsEditPermissionSelected;

        #endregion Properties

        #region Methods

        /// <summary>
        /// Expects SendType and ItemsSharing to be set first. SendType decides whether access
        /// rights are processed, and the watermark step queries ItemsSharing. Preferences are
        /// stored before the access rights because the login properties read them. A null
        /// shareOptions leaves every value at its default.
        /// </summary>
        protected virtual void LoadOptions(ShareOptions shareOptions)
        {
            LoadedShareOptions = shareOptions;
            NotifyMe = shareOptions?.NotifyMeOnDownload ?? false;
            UserAccountPreferences = shareOptions?.UserAccountPreferences;
            MaxDownloads = shareOptions?.MaxDownloads ?? -1;
            // A missing value defaults to true here, unlike SupportsSendByStream below.
            LinkToLatest = shareOptions?.LinkToLatest ?? true;
            MaxDownloadOptions = DefaultMaxDownloadOptions;

            AccessRights.SyncWith(shareOptions?.ShareAccessRights);

            // RequestItems never builds DisplayAccessRights or a selected right, though
            // AccessRights is still synced above.
            if (SendType != SendType.RequestItems)
            {
                UpdateAccessRights(shareOptions?.ShareAccessRights, shareOptions?.ShareAccessRight);
            }
            RequireRecipientLogin = shareOptions?.RequireRecipientLogin ?? false;

            ExpirationOptions.SyncWith(shareOptions?.ShareExpireOptions);
            var shareExpirationDays = shareOptions?.ExpirationDays;
            // No expiration is selected when the loaded days are null or when no option has those
            // exact days.
            SelectedExpirationOption = ExpirationOptions.FirstOrDefault(x => shareExpirationDays != null && x.ExpirationDays == shareExpirationDays.Value);
            // Set last, so link-to-latest availability is re-announced after everything it depends
            // on is loaded.
            SupportsSendByStream = shareOptions?.SupportsSendByStream ?? false;
        }

        /// <summary>
        /// Subclasses adjust the common options in a fixed order: link-specific, then general
        /// share, then email-specific. Each step returns the object the next step receives.
        /// </summary>
        public virtual ShareOptions GetCurrentShareOptions()
        {
            var shareOptions = GetCommonOptions();

            shareOptions = UpdateOptionsForShareByLinkIfNecessary(shareOptions);
            shareOptions = UpdateOptionsForShareIfNecessary(shareOptions);
            shareOptions = UpdateOptionsForShareByEmailIfNecessary(shareOptions);

            return shareOptions;
        }

        /// <summary>
        /// Reads the RequireRecipientLogin getter, so any forced login requirement is included in
        /// the result.
        /// </summary>
        private ShareOptions GetCommonOptions()
        {
            var options = new ShareOptions
            {
                NotifyMeOnDownload = NotifyMe,
                ExpirationDays = SelectedExpirationOption?.ExpirationDays,
                RequireRecipientLogin = RequireRecipientLogin,
                ShareAccessRight = SelectedAccessRight
            };

            options.ShareAccessRights.AddRange(AccessRights);
            options.ShareExpireOptions.AddRange(ExpirationOptions);

            options.UserAccountPreferences = UserAccountPreferences;
            options.SupportsSendByStream = SupportsSendByStream;

            return options;
        }

        /// <summary>
        /// While edit permission is selected, the stored values come from LoadedShareOptions, and
        /// the Effective values carry the forced -1 and true.
        /// </summary>
        protected virtual ShareOptions UpdateOptionsForShareIfNecessary(ShareOptions shareOptions)
        {
            shareOptions.MaxDownloads = (IsEditPermissionSelected) ? LoadedShareOptions.MaxDownloads : MaxDownloads;
            shareOptions.LinkToLatest = (IsEditPermissionSelected) ? LoadedShareOptions.LinkToLatest : LinkToLatest;
            shareOptions.EffectiveLinkToLatest = EffectiveLinkToLatest;
            shareOptions.EffectiveMaxDownloads = EffectiveMaxDownloads;
            return shareOptions;
        }

        protected virtual ShareOptions UpdateOptionsForShareByLinkIfNecessary(ShareOptions shareOptions)
        {
            return shareOptions;
        }

        protected virtual ShareOptions UpdateOptionsForShareByEmailIfNecessary(ShareOptions shareOptions)
        {
            return shareOptions;
        }

        protected virtual void OnShareOptionsChanged() { }

        protected virtual void OnSelectedExpirationOptionChanged() { }

        protected virtual void UpdateAccessLevels(ShareAccessLevel? currentAccessLevel)
        {
        }

        protected virtual void OnAccessLevelChanged()
        {
        }

        protected virtual void OnEffectiveLinkToLatestChanged()
        {
        }

        /// <summary>
        /// Each right is copied through WithUpdatedDisplayText into either the watermarked or the
        /// plain list. A null list leaves both lists empty. The watermark field is set directly to
        /// skip the AddWatermark setter's cascade, then the display list and selection are rebuilt
        /// once from the given selected right.
        /// </summary>
        private void UpdateAccessRights(List<ShareAccessRight> accessRights, ShareAccessRight selected)
        {
            AccessRights.SyncWith(accessRights);
            SupportedAccessRights.Clear();
            SupportedWatermarkAccessRights.Clear();
            accessRights?.ForEach(x =>
            {
                if (x.IsWatermarked.GetValueOrDefault())
                {
                    SupportedWatermarkAccessRights.Add(x.WithUpdatedDisplayText());
                }
                else
                {
                    SupportedAccessRights.Add(x.WithUpdatedDisplayText());
                }
            });
            // Raised after the lists are refilled, because EnableAddWatermark depends on the
            // watermarked list.
            OnPropertyChanged(nameof(EnableAddWatermark));
            addWatermark = selected?.IsWatermarked ?? false;
            UpdateAccessRightBasedOnWatermark(selected);
        }

        /// <summary>
        /// Does nothing when selected is null, so the current display list stays as it is.
        /// </summary>
        private void UpdateAccessRightBasedOnWatermark(ShareAccessRight selected)
        {
            if (selected != null)
            {
                var editOnlineEnable = ItemShareService.IsSupportedForEdit(ItemsSharing);
                var isViewOnlyEnable = ItemShareService.IsSupportedForView(ItemsSharing);
                UpdateDisplayAccessRights(AddWatermark, editOnlineEnable, isViewOnlyEnable);
                // First looks for the display right whose type equals the selected type converted
                // for the current watermark state. Assigning it runs the full SelectedAccessRight
                // cascade.
                SelectedAccessRight = DisplayAccessRights.FirstOrDefault(x => x.AccessRightType == selected.AccessRightType.Convert(AddWatermark));
                // If no match is found, FullControl converted the same way is tried. The selection
                // stays null when that is missing too or the list is empty.
                if (selectedAccessRight == null && DisplayAccessRights.Count > 0)
                {
                    SafeEnum<ShareAccessRightType> defaultAccessRightType = ShareAccessRightType.FullControl;
                    SelectedAccessRight = DisplayAccessRights.FirstOrDefault(x => x.AccessRightType == defaultAccessRightType.Convert(AddWatermark));
                }

                // The display list may have shrunk or grown, so both computed visibility flags are
                // re-announced.
                OnPropertyChanged(nameof(RecipientOptionsEnabled));
                OnPropertyChanged(nameof(ShowRecipientOptions));
            }
        }

        /// <summary>
        /// The watermarked list is not filtered for edit support. The plain list drops editable
        /// rights when items cannot be edited online. Either list drops view-only rights when items
        /// cannot be viewed.
        /// </summary>
        private void UpdateDisplayAccessRights(bool waterMark, bool editOnlineEnable, bool isViewOnlyEnable)
        {
            if (waterMark)
            {
                DisplayAccessRights.SyncWith(SupportedWatermarkAccessRights);
            }
            else
            {
                DisplayAccessRights.SyncWith(SupportedAccessRights);
                if (!editOnlineEnable)
                {
                    DisplayAccessRights.RemoveAll(x => x.IsEditable == true);
                }
            }
            if (!isViewOnlyEnable)
            {
                DisplayAccessRights.RemoveAll(x => x.IsViewOnly == true);
            }

        }
        /// <summary>
        /// Clears only collections and loaded references. Scalar choices such as NotifyMe,
        /// MaxDownloads and SelectedAccessRight keep their values.
        /// </summary>
        protected virtual void UnloadOptions()
        {
            DisplayAccessRights?.Clear();
            AccessRights?.Clear();
            SupportedAccessRights?.Clear();
            SupportedWatermarkAccessRights?.Clear();
            ExpirationOptions?.Clear();
            DisplayAccessRights?.Clear();
            LoadedShareOptions = null;
            UserAccountPreferences = null;
        }

        /// <summary>
        /// Loaded option data is cleared before the base reset runs.
        /// </summary>
        public override void Reset()
        {
            UnloadOptions();
            base.Reset();
        }

        /// <summary>
        /// Stores the share service used to test which items support editing and viewing.
        /// </summary>
        protected OptionsViewModelBase(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, IItemShareService itemShareService) : base(appService, messenger, dispatcherService, identityService)
        {
            ItemShareService = itemShareService;
        }

        #endregion Methods
    }
}
