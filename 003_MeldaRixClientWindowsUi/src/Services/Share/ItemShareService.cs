/*
 * Builds the share options shown to the user by merging the local user's saved defaults, account
 * preferences and server-provided access rights, and narrows them to the selected items. It then
 * turns those options into share and request-link queries on the client's Shares endpoint, and
 * maps failures to ShareResult values. A typical flow is GetCurrentOptions or GetOptionsFromShare,
 * then OverrideShareOptionsIfNeeded, then CreateShare, UpdateShare or CreateRequest.
 * CreateNewShareInfo sends the Effective* values that the override step computed rather than the
 * user's raw choices. Access rights are kept in the static AccessRightCache per user and action
 * type. On a 403, creation or update is retried once when the persistent-share capability is
 * enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Client;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.Services.Share
{
    public class ItemShareService : IItemShareService
    {
        private static readonly string LogTag = "[ItemShareService]";
        /// <summary>
        /// Fallback ceiling for share expiration, used when the account preferences give no
        /// ShareIDMaxExpirationDays.
        /// </summary>
        private const int DefaultMaxShareExpirationDays = 366;
        private const string EditableShareUnsupportedFileTypeError = "Edit share access right is available only for Microsoft Office files.";
        private readonly IInternalMeldaRixClient meldaRixClient;
        private readonly IIdentityService identityService;
        private readonly ILocalUserService userService;
        private readonly ICapabilityService capabilityService;
        private readonly ILogger logger;

        public ItemShareService(IInternalMeldaRixClient meldaRixClient, IIdentityService identityService, ILocalUserService userService, ICapabilityService capabilityService, ILogger logger)
        {
            this.meldaRixClient = meldaRixClient;
            this.identityService = identityService;
            this.userService = userService;
            this.capabilityService = capabilityService;
            this.logger = logger;
        }

        /// <summary>
        /// Reads defaults from identityService.LocalUser, while the account and preference loading
        /// in LoadUserAsync and the access-right lookup work on identityService.AppUser. Each
        /// boolean falls back from the user's saved value to ShareOptions.Default and then to a
        /// literal. When there is no local user, the untouched defaults come back and no server
        /// calls are made.
        /// </summary>
        public async Task<ShareOptions> GetCurrentOptions(ShareActionType shareActionType, bool useAccessRightCache = false)
        {
            // Load default options
            var defaultOptions = ShareOptions.Default;

            var user = this.identityService.LocalUser;
            if (user == null)
            {
                this.logger.Error($"{LogTag} User is null, cannot get current options");
                return defaultOptions;
            }

            // Load user if not completely loaded
            await this.LoadUserAsync();

            // Load access right options
            var accessRights = await this.LoadAccessRightOptionsAsync(shareActionType, useAccessRightCache);

            // Load user defaults
            var shareOptions = new ShareOptions();
            shareOptions.ShareAccessRights.AddRange(accessRights);
            shareOptions.SendMeACopy = user.Send_SendMeACopy ?? defaultOptions.SendMeACopy ?? false;
            shareOptions.NotifyMeOnDownload = user.Send_NotifyMeOnDownload ?? defaultOptions.NotifyMeOnDownload ?? false;
            shareOptions.RequireRecipientLogin = user.Send_RequireRecipientLogin ?? defaultOptions.RequireRecipientLogin ?? false;
            var maxDownloads = user.Send_MaxDownloads ?? defaultOptions.MaxDownloads ?? -1;
            // MaxDownloads keeps the user's choice and EffectiveMaxDownloads is what gets sent.
            // Both start equal, and OverrideShareOptionsIfNeeded may later change only the
            // effective value. A value of -1 is used in this class to mean unlimited downloads.
            shareOptions.MaxDownloads = shareOptions.EffectiveMaxDownloads = maxDownloads;

            var linkToLatest = user.Send_LinkToLatest ?? defaultOptions.LinkToLatest ?? true;
            shareOptions.LinkToLatest = shareOptions.EffectiveLinkToLatest = linkToLatest;
            // Encryption stays on only when the user saved it and CheckIfEncryptedEmailVisible
            // allows it, so a stale saved true does nothing for client-role users.
            shareOptions.EncryptEmail = CheckIfEncryptedEmailEnabled(user.Send_EncryptEmail ?? false);
            shareOptions.ShareAccessLevel = user.Send_ShareAccessLevel;
            // With no saved right, the FullControl entry from the server list is preselected. This
            // is null if the server offered no FullControl right.
            shareOptions.ShareAccessRight = user.Send_ShareAccessRight ?? accessRights.FirstOrDefault(i => i.AccessRightType == ShareAccessRightType.FullControl);

            var accountPreferences = user.Account.Preferences;
            shareOptions.UserAccountPreferences = accountPreferences;
            // GetExpirationOptions returns a pair: Item1 is the selectable list added to the
            // options, and Item2 supplies the expiration days used as the default and as the cap
            // below.
            var shareMaxDays = accountPreferences.ShareIDMaxExpirationDays ?? DefaultMaxShareExpirationDays;
            var expirationOptions = ShareExpiration.GetExpirationOptions(shareMaxDays);
            shareOptions.ShareExpireOptions.AddRange(expirationOptions.Item1);
            var workspaceLinkExpirationDays = expirationOptions.Item2.ExpirationDays;

            var userExpirationDays = user.Send_Expiration ?? workspaceLinkExpirationDays;
            // Clamps the saved expiration to the workspace cap unless the cap is Never. For
            // example, with a cap of 30 days, a saved 60 becomes 30 and a saved Never also becomes
            // 30. With a Never cap, the saved value is kept as is.
            if (workspaceLinkExpirationDays != ShareExpiration.Never.ExpirationDays)
            {
                if (userExpirationDays > workspaceLinkExpirationDays)
                {
                    userExpirationDays = workspaceLinkExpirationDays;
                }
                else if (userExpirationDays == ShareExpiration.Never.ExpirationDays)
                {
                    userExpirationDays = workspaceLinkExpirationDays;
                }
            }

            shareOptions.ExpirationDays = userExpirationDays;

            return shareOptions;
        }

        /// <summary>
        /// Client-role users never see the encrypted-email option. For other users, the account
        /// preference EnableEncryptedEmailForOutlookPlugin decides, and a missing preferences
        /// object or a null flag counts as hidden.
        /// </summary>
        public bool CheckIfEncryptedEmailVisible()
        {
            if (identityService.AppUser.Roles?.Contains(UserRole.Client) == true)
            {
                return false;
            }

            var userPrefs = identityService.LocalUser.Account.Preferences;

            if (userPrefs is null)
            {
                return false;
            }

            return userPrefs.EnableEncryptedEmailForOutlookPlugin ?? false;
        }

        private bool CheckIfEncryptedEmailEnabled(bool userDefaultValue)
        {
            return CheckIfEncryptedEmailVisible() && userDefaultValue;
        }

        /// <summary>
        /// Email-subtype shares load the Email access-right list and all other subtypes load
        /// General. The cache is allowed because this path only needs to display an existing share.
        /// The share's own settings then override the user defaults.
        /// </summary>
        public async Task<ShareOptions> GetOptionsFromShare(Api.Client.Models.Share share)
        {
            var shareActionType = (share.ShareSubType.Enum == Api.Client.Models.ShareSubType.Email) ? ShareActionType.Email : ShareActionType.General;
            var shareOptions = await this.GetCurrentOptions(shareActionType, useAccessRightCache: true);
            this.UpdateOptionsFromShare(share, shareOptions);
            return shareOptions;
        }

        /// <summary>
        /// Only values the share actually carries replace the defaults, so a share without, say,
        /// MaxDownloads keeps the user's saved limit. The access right and expiration are always
        /// overwritten. Expiration is turned back into a day count measured from the current UTC
        /// time.
        /// </summary>
        public void UpdateOptionsFromShare(Api.Client.Models.Share share, ShareOptions options)
        {
            if (share.Settings?.NotifyOnUse != null)
            {
                options.NotifyMeOnDownload = share.Settings.NotifyOnUse;
            }

            if (share.RequireLogin.HasValue)
            {
                options.RequireRecipientLogin = share.RequireLogin;
            }

            if (share.MaxDownloads.HasValue)
            {
                options.MaxDownloads = options.EffectiveMaxDownloads = share.MaxDownloads.Value;
            }

            if (share.UsesStreamIDs.HasValue)
            {
                // UsesStreamIDs on the server share corresponds to the "link to latest" option in
                // the UI.
                options.LinkToLatest = options.EffectiveLinkToLatest = share.UsesStreamIDs.Value;
            }

            if (share.ShareAccessLevel.Enum.HasValue)
            {
                options.ShareAccessLevel = share.ShareAccessLevel.Enum;
            }

            options.ShareAccessRight = share.ShareAccessRight;
            options.ExpirationDays = ShareExpiration.FromExpirationDate(DateTime.UtcNow, share.ExpirationDate).ExpirationDays;
        }

        /// <summary>
        /// Copies the user's choices onto the local user record and persists it through the user
        /// service. A null option leaves the previously saved value in place. The expiration is
        /// written only when the caller asks for it or AppConfig.SaveFileBoxExpirationOptions is
        /// set, and only when it is non-null.
        /// </summary>
        public async Task SaveOptions(ShareOptions shareOptions, bool saveExpirationOptions)
        {
            var user = this.identityService.LocalUser;
            if (user == null)
            {
                this.logger.Error($"{LogTag} User is null, cannot save options");
                return;
            }

            if (saveExpirationOptions || AppConfig.SaveFileBoxExpirationOptions)
            {
                if (shareOptions.ExpirationDays != null)
                    user.Send_Expiration = shareOptions.ExpirationDays;
            }

            user.Send_NotifyMeOnDownload = shareOptions.NotifyMeOnDownload ?? user.Send_NotifyMeOnDownload;
            user.Send_RequireRecipientLogin = shareOptions.RequireRecipientLogin ?? user.Send_RequireRecipientLogin;
            user.Send_SendMeACopy = shareOptions.SendMeACopy ?? user.Send_SendMeACopy;
            user.Send_MaxDownloads = shareOptions.MaxDownloads ?? user.Send_MaxDownloads;
            user.Send_LinkToLatest = shareOptions.LinkToLatest ?? user.Send_LinkToLatest;
            // View-only is always stored as false, whatever the options say.
            user.Send_ViewOnly = false;
            user.Send_EncryptEmail = shareOptions.EncryptEmail ?? user.Send_EncryptEmail;
            user.Send_ShareAccessLevel = shareOptions.ShareAccessLevel ?? user.Send_ShareAccessLevel;
            user.Send_ShareAccessRight = shareOptions.ShareAccessRight ?? user.Send_ShareAccessRight;
            await this.userService.UpdateUserAsync(user);
            this.logger.Debug($"{LogTag} Updated user object with new options");
        }

        /// <summary>
        /// Overrides some options depending specific context.
        /// For example, linkToLatest only works for single file shares...
        /// </summary>
        /// <param name="shareOptions">Options to override</param>
        /// <param name="parent">Parent the item is being shared from</param>
        /// <param name="itemsToShare">Items to share</param>
        /// <param name="sendType">Type of share being used based on context, shell or normal</param>
        /// <param name="isPersistent">True if sharing a persistent link</param>
        public void OverrideShareOptionsIfNeeded(ShareOptions shareOptions, Folder parent, IList<Item> itemsToShare, SendType sendType, bool isPersistent = false)
        {
            // The order matters here. The expiration list is rebuilt first, then the access level
            // is capped, then the access rights are trimmed to what the folder and files allow.
            // The stream and EditOnline overrides below read the access right that this trimming
            // leaves selected.
            UpdateExpirationOptions(shareOptions, parent, itemsToShare, sendType);
            LimitAccessLevelIfNecessary(shareOptions, parent, itemsToShare);
            LimitEditAccessRightsIfNecessary(shareOptions, parent, itemsToShare);

            // Override only allow these options for single file shares
            shareOptions.SupportsSendByStream = itemsToShare.IsNullOrEmpty() || CanSendItemsByStream(itemsToShare);
            // With an empty or null selection, stream sending is reported as supported. Otherwise
            // at least one item must have the SendByStream capability (see CanSendItemsByStream).
            // Link-to-latest only takes effect when stream sending is supported.
            shareOptions.EffectiveLinkToLatest = shareOptions.SupportsSendByStream && (shareOptions.LinkToLatest ?? ShareOptions.Default.LinkToLatest ?? false);

            // To support editing in xd, we need to forcibly enable latest and unlimited downloads
            // Creating a copy is unnecessary here. The object that we get in returned always creates a new obj.
            if (shareOptions?.ShareAccessRight?.AccessRightType == ShareAccessRightType.EditOnline)
            {
                shareOptions.EffectiveLinkToLatest = true;
                // Only the effective values change. The user's LinkToLatest and MaxDownloads
                // choices stay intact, so they can still be saved by SaveOptions.
                shareOptions.EffectiveMaxDownloads = -1;
            }

            // Permanent link has no usage constraints.
            if (isPersistent)
            {
                shareOptions.EffectiveMaxDownloads = -1;
            }
        }

        /// <summary>
        /// Tells the caller whether the chosen expiration may be saved as the user's default.
        /// Request links always save it. A null selection, a file-box parent, or any selected item
        /// whose parent is a file box prevents saving, so file-box limits never overwrite the
        /// user's general default.
        /// </summary>
        public bool ShouldSaveExpirationOptions(Folder parent, IList<Item> itemsToShare, SendType sendType)
        {
            // Always save expiration options for request folders
            if (sendType == SendType.RequestItems)
            {
                return true;
            }

            bool useParentExpirationInfo = this.UseParentExpirationInfo(sendType);
            // Outside RequestItems, UseParentExpirationInfo is always true here, so in practice
            // the parent file-box test applies to every remaining send type.
            if (itemsToShare == null || (useParentExpirationInfo && parent.IsFileBox()) ||
                                         itemsToShare.Any(i => i.Parent.IsFileBox()))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Passing isPersistentLink turns on the persistent branch in GetShareLink, which caps the
        /// item count and may rewrite item ids to stream ids.
        /// </summary>
        public async Task<(Api.Client.Models.Share, ShareResult)> CreateShare(Folder parent, IList<Item> itemsToShare, ShareOptions shareOptions, SendType sendType, bool? isPersistentLink = null)
        {
            return await this.GetShareLink(parent, itemsToShare, shareOptions, sendType, isPersistenLink: isPersistentLink);
        }

        public async Task<(Api.Client.Models.Share, ShareResult)> CreateRequest(Folder parent, ShareOptions shareOptions, SendType sendType)
        {
            return await GetRequestLink(parent, shareOptions, sendType);
        }

        /// <summary>
        /// Reuses the create path against the existing share URL. appendItemsToFeed decides in
        /// GenerateLinkQuery whether the items are added to the share's feed; when it is null, true
        /// is passed.
        /// </summary>
        public async Task<(Api.Client.Models.Share, ShareResult)> UpdateShare(Api.Client.Models.Share share, Folder parent, IList<Item> itemsToShare, ShareOptions shareOptions, SendType sendType, bool? appendItemsToFeed = null)
        {
            return await GetShareLink(parent, itemsToShare, shareOptions, sendType, existingShareUrl: share.url, appendItemsToFeed: appendItemsToFeed);
        }

        /// <summary>
        /// Rebuilds the share body from the options and sends an update to the existing share URL,
        /// based at the parent's redirection URI or its own URL. On success, the original share
        /// object is returned, not the rebuilt body.
        /// </summary>
        public async Task<(Api.Client.Models.Share, ShareResult)> UpdatePermamentShare(Api.Client.Models.Share share, Folder parent, ShareOptions shareOptions, bool isRetry = false)
        {
            ShareResult shareResult;

            try
            {
                Api.Client.Models.Share newShare = CreateNewShareInfo(shareOptions);
                UpdateShareAccessLevel(parent, shareOptions, newShare);
                var query = this.meldaRixClient.Shares.Update(share.url, newShare).WithBaseUri(parent.Redirection?.Uri ?? parent.url);
                if (query != null)
                {
                    await query.ExecuteAsync();
                }

                return (share, ShareResult.Success);
            }
            catch (ODataException oe)
            {
                this.logger.Error($"{LogTag} Failed to create share link: {oe.Message}, errorCode: {oe.ErrorCode}");
                // The server reports several failures with the same status, so the message text is
                // checked. An "editable" failure is narrowed by asking the account capabilities
                // which of the two send capabilities is missing, and the editable-shares error is
                // reported only when both are present.
                if (oe.Message.ToLower().Contains("editable"))
                {
                    var canShareAccess = await this.ShareAccessCapability();
                    if (!canShareAccess.Item1)
                    {
                        shareResult = new ShareResult(ShareErrorType.SendCapabilityRequired, oe);
                    }
                    else if (!canShareAccess.Item2)
                    {
                        shareResult = new ShareResult(ShareErrorType.SendLinkForFilesCapabilityRequired, oe);
                    }
                    else
                    {
                        shareResult = new ShareResult(ShareErrorType.EditableSharesNotSupported, oe);
                    }
                }
                else
                {
                    // Unlike GetShareLink, any other OData failure here is reported as
                    // SendCapabilityRequired rather than InvalidParametersEncountered.
                    shareResult = new ShareResult(ShareErrorType.SendCapabilityRequired, oe);
                }
                logger.Error($"{LogTag} ShareResult Error Code: {shareResult.ErrorCode}");

                // There seems to be two cases where we can get here without action by the user resulting in a failed full share creation.
                // 1. The SendLinksToFilesCapability may have been enabled default-off, and after a long while the user is trying to create a persistent share again.
                // 2. The CreatePersistentShareCapability in the user local identity may hold a stale value.
                // In both cases the update is retried once.
                logger.Debug($"{LogTag} CapabilityService: {capabilityService}, PersistCapability: {capabilityService?.GetCreatePeristentShareCapability()}");
                // The retry runs only when the persistent-share capability is enabled and the
                // mapped error code is 403. isRetry stops recursion after one extra attempt, and
                // the second failure is only logged.
                if (capabilityService is not null && capabilityService.IsCreatePersistentShareCapabilityEnabled() && shareResult.ErrorCode == 403)
                {
                    if (isRetry)
                    {
                        logger.Error($"{LogTag} Ignoring retry after previous failure. ErrorCode: {shareResult.ErrorCode}, ExceptionType: {shareResult.ErrorException.GetType()}, Msg: {shareResult.ErrorException.Message}, InnerException: {shareResult.ErrorException.InnerException}");
                    }
                    else
                    {
                        logger.Warn($"{LogTag} Retrying a create. ErrorCode: {shareResult.ErrorCode}, ExceptionType: {shareResult.ErrorException.GetType()}, Msg: {shareResult.ErrorException.Message}, InnerException: {shareResult.ErrorException.InnerException}");
                        return await UpdatePermamentShare(share, parent, shareOptions, isRetry: true);
                    }
                }

                return (share, shareResult);
            }
            catch (Exception e)
            {
                this.logger.Error(e, $"{LogTag} Failed to create share link");
                return (share, new ShareResult(ShareErrorType.SendCapabilityRequired, e));
            }
        }

        /// <summary>
        /// Expiring a share is done by deleting it on the server. Any exception is logged with the
        /// share id and returned as DeleteFailed instead of being thrown.
        /// </summary>
        public async Task<ShareResult> ExpireShare(Api.Client.Models.Share share)
        {
            try
            {
                await this.meldaRixClient.Shares.Delete(share.url).ExecuteAsync();
                return ShareResult.Success;
            }
            catch (Exception e)
            {
                this.logger.Error(e, $"{LogTag} Failed to expire share {share.Id}");
                return new ShareResult(ShareErrorType.DeleteFailed, e);
            }
        }

        /// <summary>
        /// Reuses GetRequestLink with the existing URL, which switches it from create to update.
        /// </summary>
        public async Task<(Api.Client.Models.Share, ShareResult)> UpdateRequest(Api.Client.Models.Share share, Folder parent, ShareOptions shareOptions, SendType sendType)
        {
            return await GetRequestLink(parent, shareOptions, sendType, share.url);
        }

        /// <summary>
        /// Looks up shares for the item through its object URI, asking the server to include share
        /// URLs and, when requested, expired shares. The query is built outside the try block, so
        /// only execution failures become an empty list with an UnknownError result.
        /// </summary>
        public async Task<(IList<Api.Client.Models.Share>, ShareResult)> GetSharesForItemByStreamId(Item item, bool includeExpired)
        {
            var query = this.meldaRixClient.Shares.GetSharesForItemByStreamId(item.GetObjectUri(), includeShareUrl: true, includeExpired: includeExpired);
            try
            {
                var result = await query.ExecuteAsync();
                return (new List<Api.Client.Models.Share>(result.Feed), ShareResult.Success);
            }
            catch (Exception e)
            {
                this.logger.Error(e, $"{LogTag} Failed to get shares by stream id for item {item.Id} (streamid: {item.StreamID})");
                return (new List<Api.Client.Models.Share>(), ShareResult.UnknownError(e));
            }
        }

        private async Task<(Api.Client.Models.Share, ShareResult)> GetShareLink(
            Folder parent,
            IList<Item> itemsToShare,
            ShareOptions shareOptions,
            SendType sendType,
            Uri existingShareUrl = null,
            bool? isPersistenLink = null,
            bool? appendItemsToFeed = null,
            bool isRetry = false)
        {
            // itemLimitResult is returned on success, so a share that was created after dropping
            // extra items still reports TooManyItemsToShare to the caller.
            ShareResult shareResult;
            var itemLimitResult = ShareResult.Success;

            try
            {
                Api.Client.Models.Share shareInfo = this.CreateNewShareInfo(shareOptions);

                if (isPersistenLink.HasValue)
                {
                    shareInfo.IsPersistent = isPersistenLink.Value;
                }
                // The persistent-link rules apply only when there are items and isPersistenLink is
                // true. For a regular share, the items pass through unchanged.
                if (itemsToShare != null && itemsToShare.Count is not 0 && isPersistenLink.GetValueOrDefault())
                {
                    // The limit comes from the app user's account preferences and falls back to 1
                    // when it is missing. For example, with 5 items and a limit of 3, only the
                    // first 3 are shared and TooManyItemsToShare(3, 5) is kept for the result.
                    int maxItemsInPersistentLink = identityService.AppUser?.Account.Preferences.MaxItemsInPersistentLink ?? 1;
                    IList<Item> itemsToBeSharedWithPersistentLink;

                    if (itemsToShare.Count <= maxItemsInPersistentLink)
                    {
                        itemsToBeSharedWithPersistentLink = itemsToShare;
                    }
                    else
                    {
                        itemsToBeSharedWithPersistentLink = itemsToShare.Take(maxItemsInPersistentLink).ToList();
                        shareResult = ShareResult.TooManyItemsToShare(maxItemsInPersistentLink, itemsToShare.Count);
                        logger.Error($"{LogTag} ShareResult Error Code: {shareResult.ErrorCode} when multiple (size: {itemsToShare.Count}) files are selected for persistent link");
                        itemLimitResult = shareResult;
                    }

                    // When backend features are on, and every kept item has a StreamID, the share
                    // is sent as non-persistent. Its items are then replaced with new Item objects
                    // that carry only an id and URL. If any item lacks a StreamID, the share stays
                    // persistent and the items are left as they are.
                    if (AppConfig.BackendFeaturesEnabled)
                    {
                        // divide into ones that have streamId and ones that don't
                        var itemsWithNoStreamId = itemsToBeSharedWithPersistentLink.Where(x => x.StreamID is null).ToList();
                        var modifiedShare = true;

                        if (0 < itemsWithNoStreamId.Count)
                        {
                            modifiedShare = false;
                            shareResult = ShareResult.TooManyItemsToShare(1, itemsToShare.Count);
                        }
                        else
                        {
                            shareInfo.IsPersistent = false;
                        }

                        if (modifiedShare)
                        {
                            bool canLinkToLatestStreamId = shareOptions.EffectiveLinkToLatest;

                            // Each new item's Id is the StreamID when link-to-latest is in effect,
                            // and the item's own Id otherwise. No other item fields are sent.
                            itemsToBeSharedWithPersistentLink = itemsToBeSharedWithPersistentLink.Select(x =>
                            {
                                return new Item()
                                {
                                    Id = canLinkToLatestStreamId ? x.StreamID : x.Id,
                                    url = x.url
                                };
                            }).ToList();
                        }
                    }

                    this.logger.Info($"{LogTag} Attempt to send {itemsToBeSharedWithPersistentLink.Count} number of files as part of persistent link!");

                    itemsToShare = itemsToBeSharedWithPersistentLink;
                }

                // The access level is applied after the items are set, and the query is generated
                // from the final item list, so the base URI reflects the first item that is
                // actually shared.
                shareInfo.Items = itemsToShare;
                UpdateShareAccessLevel(parent, shareOptions, shareInfo);

                var query = await this.GenerateLinkQuery(parent, itemsToShare, shareOptions, shareInfo, existingShareUrl, appendItemsToFeed);
                if (query != null)
                {
                    await query.ExecuteAsync();
                }

                return (shareInfo, itemLimitResult);
            }
            catch (ODataException oe)
            {
                // This exception returns status code of "BadRequest" for multiple reasons
                // and there is no easy way to distinguish between those reasons
                // unless checking the message returned from Files backend
                // so checking the message is the same approach Files is taking on framework
                this.logger.Error($"{LogTag} Failed to create share link: {oe.Message}, errorCode: {oe.ErrorCode}");
                if (oe.Message.ToLower().Contains("editable"))
                {
                    var canShareAccess = await this.ShareAccessCapability();
                    if(!canShareAccess.Item1)
                    {
                        shareResult = new ShareResult(ShareErrorType.SendCapabilityRequired, oe);
                    }
                    else if(!canShareAccess.Item2)
                    {
                        shareResult = new ShareResult(ShareErrorType.SendLinkForFilesCapabilityRequired, oe);
                    }
                    else
                    {
                        shareResult = new ShareResult(ShareErrorType.EditableSharesNotSupported, oe);
                    }
                }
                else
                {
                    shareResult = new ShareResult(ShareErrorType.InvalidParametersEncountered, oe);
                }

                // Some option values may have changed from what user initially selected.
                return (shareResult.IsSuccess ? new Api.Client.Models.Share() : CreateNewShareInfo(shareOptions), shareResult);
            }
            catch (Exception e)
            {
                // Non-OData failures are classified by message text as well. Anything not
                // mentioning "editable" is reported as SendCapabilityRequired, which is the code
                // that the 403 retry below checks.
                if (e.Message.ToLower().Contains("editable"))
                {
                    shareResult = new ShareResult(ShareErrorType.EditableSharesNotSupported, e);
                }
                else
                {
                    shareResult = new ShareResult(ShareErrorType.SendCapabilityRequired, e);
                }
                string title = isPersistenLink.GetValueOrDefault() ? "persistent Share" : "regular Share";
                logger.Error($"{LogTag} ShareResult Error Code for {title}, {shareResult.ErrorCode}, Exception: {e}");
                // There seems to be two cases where we can get here without action by the user resulting in a failed full share creation.
                // 1. The SendLinksToFilesCapability may have been enabled default-off, and after a long while the user is trying to create a persistent share again.
                // 2. The CreatePersistentShareCapability in the user local identity may hold a stale value.
                // In both cases the link creation is retried once.
                logger.Debug($"{LogTag} CapabilityService: {capabilityService}, PersistCapability: {capabilityService?.GetCreatePeristentShareCapability()}");
                if (capabilityService is not null && capabilityService.IsCreatePersistentShareCapabilityEnabled() && shareResult.ErrorCode == 403)
                {
                    if (isRetry)
                    {
                        logger.Error($"{LogTag} Ignoring retry after previous failure. ErrorCode: {shareResult.ErrorCode}, ExceptionType: {shareResult.ErrorException.GetType()}, Msg: {shareResult.ErrorException.Message}, InnerException: {shareResult.ErrorException.InnerException}");
                    }
                    else
                    {
                        logger.Warn($"{LogTag} Retrying a create. ErrorCode: {shareResult.ErrorCode}, ExceptionType: {shareResult.ErrorException.GetType()}, Msg: {shareResult.ErrorException.Message}, InnerException: {shareResult.ErrorException.InnerException}");
                        // The retry passes the possibly trimmed or rewritten itemsToShare together
                        // with the original isPersistenLink, so the persistent branch runs again
                        // on that list.
                        return await GetShareLink(parent, itemsToShare, shareOptions, sendType, existingShareUrl, isPersistenLink, appendItemsToFeed, isRetry: true);
                    }
                }
                return (new Api.Client.Models.Share(), shareResult);
            }
        }

        /// <summary>
        /// Returns the item names joined with ", ", including a trailing separator, for log output.
        /// </summary>
        internal static string DebugPrintItemsToShare(IList<Item> itemsToShare)
        {
            StringBuilder sb = new StringBuilder();

            foreach (var item in itemsToShare)
            {
                sb.AppendFormat("{0}, ", item.Name);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds the request body from effective values: the effective max downloads, and the
        /// effective link-to-latest sent as UsesStreamIDs. A null ExpirationDays is passed as -1 to
        /// GetExpirationDate. Access level and login flags are not set here; UpdateShareAccessLevel
        /// adds them.
        /// </summary>
        private Api.Client.Models.Share CreateNewShareInfo(ShareOptions shareOptions)
        {
            return new Api.Client.Models.Share
            {
                ExpirationDate = GetExpirationDate(shareOptions.ExpirationDays ?? -1),
                MaxDownloads = shareOptions.EffectiveMaxDownloads,
                ShareAccessRight = shareOptions.ShareAccessRight,
                UsesStreamIDs = shareOptions.EffectiveLinkToLatest,
                Settings = new ShareSettings
                {
                    NotifyOnUse = shareOptions.NotifyMeOnDownload
                }
            };
        }

        /// <summary>
        /// Translates the chosen access level into the share's flags. With no level, only
        /// RequireUserInfo is set, taken from the recipient-login option, and RequireLogin is
        /// forced false. For connector parents the level also sets both flags. For example,
        /// Anonymous gives neither flag, RequireUserInfo gives user info only, and higher levels
        /// give both. Other parents receive just the level.
        /// </summary>
        private void UpdateShareAccessLevel(Folder parent, ShareOptions shareOptions, Api.Client.Models.Share shareInfo)
        {
            // If its a one-click connector with no access level, the old contract sets the connector level
            // Connector one-click shares ignores RequireRecipientLogin setting, so don't bother setting it for new contract.
            // this is a temporary hack until we can switch completely to this contract
            if (!shareOptions.ShareAccessLevel.HasValue)
            {
                shareInfo.RequireUserInfo = shareOptions.RequireRecipientLogin;
                shareInfo.RequireLogin = false;
                return;
            }

            if (parent.IsConnectorItem())
            {
                shareInfo.RequireUserInfo = shareOptions.ShareAccessLevel.Value > ShareAccessLevel.Anonymous;
                shareInfo.RequireLogin = shareOptions.ShareAccessLevel.Value > ShareAccessLevel.RequireUserInfo;
                shareInfo.ShareAccessLevel = shareOptions.ShareAccessLevel.Value;
            }
            else
            {
                shareInfo.ShareAccessLevel = shareOptions.ShareAccessLevel.Value;
            }
        }

        /// <summary>
        /// Builds a request (upload) link. Expiration is sent as ExpireAfterNDays instead of a
        /// date, and notification uses NotifyOnRequest. With no existing URL a new share is
        /// created; otherwise the existing one is updated. The returned share is the locally built
        /// body.
        /// </summary>
        private async Task<(Api.Client.Models.Share, ShareResult)> GetRequestLink(Folder parent, ShareOptions shareOptions, SendType sendType, Uri existingShareUrl = null, bool isRetry = false)
        {
            ShareResult shareResult;

            var isCreating = existingShareUrl == null;

            try
            {
                var share = new Api.Client.Models.Share
                {
                    Client = AppConfig.Name,
                    Application = AppConfig.Name,
                    Settings = new ShareSettings
                    {
                        ExpireAfterNDays = shareOptions.ExpirationDays ?? -1,
                        NotifyOnRequest = shareOptions.NotifyMeOnDownload,
                    }
                };

                this.UpdateShareAccessLevel(parent, shareOptions, share);

                IQuery<Api.Client.Models.Share> query;
                if (isCreating)
                {
                    query = this.meldaRixClient.Shares.Create(share, false, false);
                }
                else
                {
                    query = this.meldaRixClient.Shares.Update(existingShareUrl, share, true, false);
                }

                // The base URI is the parent's redirection URI when present, otherwise its URL, so
                // the request is sent to wherever the folder actually lives.
                query = query.WithBaseUri(parent.Redirection?.Uri ?? parent.url);

                if (query != null)
                {
                    await query.ExecuteAsync();
                }

                return (share, ShareResult.Success);
            }
            catch (ODataException oe)
            {
                // This exception returns status code of "BadRequest" for multiple reasons
                // and there is no easy way to distinguish between those reasons
                // unless checking the message returned from Files backend
                // so checking the message is the same approach Files is taking on framework
                this.logger.Error($"{LogTag} Failed to create share link: {oe.Message}, errorCode: {oe.ErrorCode}");
                if (oe.Message.ToLower().Contains("editable"))
                {
                    var canShareAccess = await this.ShareAccessCapability();
                    if(!canShareAccess.Item1)
                    {
                        shareResult = new ShareResult(ShareErrorType.SendCapabilityRequired, oe);
                    }
                    else if(!canShareAccess.Item2)
                    {
                        shareResult = new ShareResult(ShareErrorType.SendLinkForFilesCapabilityRequired, oe);
                    }
                    else
                    {
                        shareResult = new ShareResult(ShareErrorType.EditableSharesNotSupported, oe);
                    }
                }
                else
                {
                    shareResult = new ShareResult(ShareErrorType.SendCapabilityRequired, oe);
                    logger.Error($"{LogTag} ShareResult Error Code: {shareResult.ErrorCode}");
                }
                logger.Error($"{LogTag} ShareResult Error Code: {shareResult.ErrorCode}");

                // Some option values may have changed from what user initially selected.
                return (shareResult.IsSuccess ? new Api.Client.Models.Share() : this.CreateNewShareInfo(shareOptions), shareResult);
            }
            catch (Exception e)
            {
                // Any non-OData failure is logged with the generic SendCapabilityRequired message
                // and reported with that error type.
                this.logger.Error(ShareResult.SendCapabilityRequired.ErrorMsg);
                return (new Api.Client.Models.Share(), new ShareResult(ShareErrorType.SendCapabilityRequired, e));
            }
        }

        /// <summary>
        /// View-only applies only when the account enables it, the send type is SendFile or
        /// SendMixed, and the chosen right is ViewOnline. A missing right counts as not view-only.
        /// </summary>
        private bool IsViewOnly(ShareOptions shareOptions, SendType sendType)
        {
            if (!shareOptions.UserAccountPreferences.EnableViewOnly.GetValueOrDefault())
            {
                return false;
            }

            if (sendType != SendType.SendFile && sendType != SendType.SendMixed)
            {
                return false;
            }

            var shareRight = shareOptions.ShareAccessRight;
            if (shareRight == null)
            {
                return false;
            }

            return shareRight.AccessRightType.Enum == ShareAccessRightType.ViewOnline;
        }

        /// <summary>
        /// Never maps to DateTime.MaxValue. Any other count is added to the current local time, so
        /// 7 gives a date one week from now.
        /// </summary>
        private DateTime GetExpirationDate(int expirationDays)
        {
            if (expirationDays == ShareExpiration.Never.ExpirationDays)
            {
                return DateTime.MaxValue;
            }

            return DateTime.Now.AddDays(expirationDays);
        }

        /// <summary>
        /// Picks the query by whether the share already exists. New shares pass the notify flag,
        /// defaulting to false. Updates pass appendItemsToFeed when it is given and true otherwise.
        /// A base URI is attached whenever GetParentUri finds one.
        /// </summary>
        private async Task<IQuery<Api.Client.Models.Share>> GenerateLinkQuery(Folder parent, IList<Item> itemsToShare, ShareOptions shareOptions, Api.Client.Models.Share share, Uri existingShareLink, bool? appendItemsToFeed = null)
        {
            IQuery<Api.Client.Models.Share> query;
            if (existingShareLink == null)
            {
                query = this.meldaRixClient.Shares.Create(share, shareOptions.NotifyMeOnDownload ?? false, false);
            }
            else if (appendItemsToFeed != null)
            {
                query = this.meldaRixClient.Shares.Update(existingShareLink, share, appendItemsToFeed.Value, false);
            }
            else
            {
                query = this.meldaRixClient.Shares.Update(existingShareLink, share, true, false);
            }

            var parentUri = await this.GetParentUri(parent, itemsToShare);
            if (parentUri != null)
            {
                query.WithBaseUri(parentUri);
            }

            return query;
        }

        // There was a bug where some calls were not including the parentUri
        // which means that files were not appearing as counters in the share.
        // To fix that, we need to make sure the parent uri is included always.
        private async Task<Uri> GetParentUri(Folder parent, IList<Item> itemsToShare)
        {
            // Prefers the first shared item's parent folder over the given parent, so sharing from
            // a search or another view still targets the folder that owns the files.
            var parentItem = itemsToShare?.FirstOrDefault()?.Parent as Folder ?? parent;
            if (parentItem.HasRemoteChildren.GetValueOrDefault())
            {
                // A folder with remote children may be redirected. When its Redirection is not yet
                // loaded, the folder is fetched again with Redirection expanded before the URI is
                // chosen.
                if (parentItem.Redirection == null)
                {
                    parentItem = (Folder)await this.meldaRixClient.Items.Get(parentItem.GetObjectUri(), false).Expand("Redirection").ExecuteAsync();
                }
                return parentItem.Redirection?.Uri ?? parentItem.url;
            }

            return parentItem.url;
        }

        /// <summary>
        /// Request links ignore the parent's expiration; every other send type inherits it.
        /// </summary>
        private bool UseParentExpirationInfo(SendType sendType)
        {
            return sendType != SendType.RequestItems;
        }

        /// <summary>
        /// Fills in missing account data on the app user: the whole account, with security settings
        /// and preferences expanded, when it is null, or only the preferences when those are null.
        /// Errors are logged and swallowed, so GetCurrentOptions still continues with whatever is
        /// loaded.
        /// </summary>
        private async Task LoadUserAsync()
        {
            var user = this.identityService.AppUser;

            // download user if not completely loaded
            try
            {
                if (user.Account == null)
                {
                    user.Account = await this.meldaRixClient.Accounts.Get().Expand("MobileSecuritySettings,Preferences").ExecuteAsync();
                }
                else if (user.Account.Preferences == null)
                {
                    user.Account.Preferences = await this.meldaRixClient.Accounts.GetPreferences().ExecuteAsync();
                }
            }
            catch (Exception e)
            {
                this.logger.Error(e, $"{LogTag} error in loading User object");
            }
        }

        /// <summary>
        /// A fresh fetch is always written to the cache, even when useCache is false. Later calls
        /// that allow the cache then see the newest list for this user and action type.
        /// </summary>
        private async Task<List<ShareAccessRight>> LoadAccessRightOptionsAsync(ShareActionType shareActionType, bool useCache)
        {
            var user = this.identityService.AppUser;

            if (useCache && AccessRightCache.TryGetAccessRights(user, shareActionType, out var accessRights))
            {
                return accessRights;
            }

            var odataFeed = await this.meldaRixClient.Shares.GetAccessRights(shareActionType).ExecuteAsync();
            var list = odataFeed.Feed.ToList();

            AccessRightCache.Add(user, shareActionType, list);
            return list;
        }

        /// <summary>
        /// Outside the MeldaRix provider, any level above RequireUserInfo is dropped to Anonymous.
        /// A null level compares false and is left unset.
        /// </summary>
        private void LimitAccessLevelIfNecessary(ShareOptions shareOptions, Folder parent, IList<Item> itemsToShare)
        {
            // Limiting the access level to Anonymous for now since Files is not allowing
            // other levels on share requests until they are able to retrieve permissions for emails
            // we can't keep track of in our system.
            // Shouldn't apply to connector shares or persisted shares
            // There is a bug in Files where you can't give shares other levels other than Anonymous for
            // a share request and Files shows a 404, so we'll limit it to anonymous until it gets fixed.
            var folder = itemsToShare?.FirstOrDefault()?.Parent as Folder ?? parent;
            if (!folder.IsMeldaRixProvider() && shareOptions.ShareAccessLevel > ShareAccessLevel.RequireUserInfo)
            {
                shareOptions.ShareAccessLevel = ShareAccessLevel.Anonymous;
            }
        }

        private void LimitEditAccessRightsIfNecessary(ShareOptions shareOptions, Folder parent, IList<Item> itemsToShare)
        {
            // The folder and zone checks run only when the server offered an EditOnline right. The
            // view-only and per-file checks after this block run in every case.
            if (shareOptions.ShareAccessRights.Find(x => x?.AccessRightType == ShareAccessRightType.EditOnline) is not null)
            {
                var folder = itemsToShare?.FirstOrDefault()?.Parent as Folder ?? parent;
                if (folder.IsConnectorGroup() || folder.IsConnectorItem())
                {
                    RemoveEditRights(shareOptions);
                }

                // A folder without zone data is fetched synchronously with Zone expanded. The
                // result is stored on the folder so later checks reuse it.
                if (folder.Zone == null)
                {
                    var currentItem = this.meldaRixClient.Items.Get(folder.url, false).Expand("Zone").Execute();
                    folder.Zone = currentItem.Zone;
                }

                // Only folders in a ObrotroManaged zone keep the EditOnline option.
                if (folder.Zone.ZoneType != ZoneType.ObrotroManaged)
                {
                    RemoveEditRights(shareOptions);
                }
            }

            // If the account does not explicitly enable view-only, a selected view-only right is
            // replaced with FullControl. The right stays in the available list.
            if (identityService.AppUser?.Account?.Preferences?.EnableViewOnly != true)
            {
                RemoveViewOnlyRight(shareOptions);
            }

            CheckDefaultAccessRightForSupportedFiles(shareOptions, itemsToShare);
        }

        /// <summary>
        /// Removes EditOnline from the available rights and, if it was selected, moves the
        /// selection to FullControl.
        /// </summary>
        private void RemoveEditRights(ShareOptions shareOptions)
        {
            shareOptions.ShareAccessRights.RemoveAll(x => x.AccessRightType == ShareAccessRightType.EditOnline);
            RemoveEditRight(shareOptions);
        }

        /// <summary>
        /// Only resets the selection; the EditOnline entry stays in the list. The new selection is
        /// null when no FullControl right exists.
        /// </summary>
        private void RemoveEditRight(ShareOptions shareOptions)
        {
            if (shareOptions.ShareAccessRight?.AccessRightType == ShareAccessRightType.EditOnline)
            {
                shareOptions.ShareAccessRight = shareOptions.ShareAccessRights.FirstOrDefault(i => i.AccessRightType == ShareAccessRightType.FullControl);
            }
        }

        private void RemoveViewOnlyRight(ShareOptions shareOptions)
        {
            if (shareOptions.ShareAccessRight?.IsViewOnly == true)
            {
                shareOptions.ShareAccessRight = shareOptions.ShareAccessRights.FirstOrDefault(i => i.AccessRightType == ShareAccessRightType.FullControl);
            }
        }

        /// <summary>
        /// Swaps a watermarked selection for its plain counterpart: ViewWatermarked becomes
        /// ViewOnline and DownloadWatermarked becomes FullControl.
        /// </summary>
        private void RemoveWatermarkRight(ShareOptions shareOptions)
        {
            var AccessRightType = shareOptions.ShareAccessRight?.AccessRightType;
            if (AccessRightType == ShareAccessRightType.ViewWatermarked)
            {
                shareOptions.ShareAccessRight = shareOptions.ShareAccessRights.FirstOrDefault(i => i.AccessRightType == ShareAccessRightType.ViewOnline);
            }
            else if (AccessRightType == ShareAccessRightType.DownloadWatermarked)
            {
                shareOptions.ShareAccessRight = shareOptions.ShareAccessRights.FirstOrDefault(i => i.AccessRightType == ShareAccessRightType.FullControl);
            }
        }

        //checking supported items previous to sending the share to backend
        //ideally the backend will have an endpoint to check this information
        //and start preventing the set of options that are not available
        private void CheckDefaultAccessRightForSupportedFiles(ShareOptions shareOptions, IList<Item> itemsToShare)
        {
            // Each check only resets the selected right; the offered list is left alone. With a
            // null or empty selection of items, both the view-only and edit checks fail, so those
            // selections are reset.
            if (!IsSupportedForView(itemsToShare))
            {
                RemoveViewOnlyRight(shareOptions);
            }
            if (!IsSupportedForEdit(itemsToShare))
            {
                RemoveEditRight(shareOptions);
            }
            // Watermark support is decided by whether any offered right is watermarked, not by the
            // files themselves.
            if (!IsSupportedForWatermark(shareOptions.ShareAccessRights))
            {
                RemoveWatermarkRight(shareOptions);
            }
        }

        /// <summary>
        /// True only when there is at least one item and every item reports that online editing is
        /// enabled. A null or empty list gives false.
        /// </summary>
        public bool IsSupportedForEdit(IList<Item> itemsToShare)
        {
            if (itemsToShare is null)
                return false;
            return itemsToShare.Any() && itemsToShare.All(item => item.IsEditOnlineEnable());
        }

        /// <summary>
        /// Same rule as IsSupportedForEdit, applied to the view-only flag of every item.
        /// </summary>
        public bool IsSupportedForView(IList<Item> itemsToShare)
        {
            if (itemsToShare is null)
                return false;
            return itemsToShare.Any() && itemsToShare.All(item => item.IsViewOnlyEnable());
        }

        private bool IsSupportedForWatermark(List<ShareAccessRight> shareAccessRights)
        {
            return shareAccessRights.Any(x => x.IsWatermarked == true);
        }

        /// <summary>
        /// Works out the tightest expiration ceiling from three sources: the account maximum (366
        /// when missing), the soonest-expiring selected item, and the parent folder's expiration. A
        /// ceiling of -1 is replaced by any finite limit. For example, with an account max of 366,
        /// an item expiring in 10 days and a parent limit of 7, the ceiling becomes 7.
        /// </summary>
        private void UpdateExpirationOptions(ShareOptions shareOptions, Folder parent, IList<Item> itemsToShare, SendType sendType)
        {
            // File Box options should not change the share options on FSS
            // File Box items or sending files from FileBox shouldn't limit number of days
            // per specification
            Folder folderToCheck = this.UseParentExpirationInfo(sendType) ? parent : null;

            int maxExpirationDays = identityService.AppUser?.Account?.Preferences?.ShareIDMaxExpirationDays ?? DefaultMaxShareExpirationDays;

            // Check whether any of the selected items has more restrictive expiration date than max.
            var expiringItems = itemsToShare?.Where(i => i.ExpirationDate.GetValueOrDefault(DateTime.MaxValue).Year < 9999).ToList();
            if (!expiringItems.IsNullOrEmpty())
            {
                // TimeSpan.Days truncates, so an item due in 10 days and 5 hours counts as 10
                // days.
                var maxExpirationDaysAmongItems = expiringItems.Select(i => (i.ExpirationDate.GetValueOrDefault() - DateTime.UtcNow).Days).Min();
                if (maxExpirationDays == -1 || maxExpirationDays > maxExpirationDaysAmongItems)
                {
                    maxExpirationDays = maxExpirationDaysAmongItems;
                }
            }

            var linkExpirationDays = folderToCheck?.ExpirationDays ?? -1;

            if (linkExpirationDays != -1)
            {
                if (maxExpirationDays == -1 || maxExpirationDays > linkExpirationDays)
                {
                    maxExpirationDays = linkExpirationDays;
                }
            }

            var expirationOptions = ShareExpiration.GetExpirationOptions(maxExpirationDays);
            var valueOptions = expirationOptions.Item1.ToList();
            shareOptions.ShareExpireOptions.Clear();
            shareOptions.ShareExpireOptions.AddRange(valueOptions);
            // Keeps the current expiration if it is still one of the rebuilt options. Otherwise it
            // falls back to the default that GetExpirationOptions returns for the new ceiling.
            shareOptions.ExpirationDays = shareOptions.ShareExpireOptions.Any(i => i.ExpirationDays == shareOptions.ExpirationDays) ? shareOptions.ExpirationDays : expirationOptions.Item2.ExpirationDays;
        }

        private bool CanSendItemsByStream(IList<Item> itemsToShare)
        {
            // Requires at least one item, not every item, to have SendByStream among its cached
            // capabilities.
            if (!itemsToShare.Select(capabilityService.GetCachedCapabilities).Any(i => i.ContainsKey(CapabilityName.SendByStream)))
            {
                return false;
            }

            // If any selected item is a connector item, stream sending is refused whenever the
            // account has DLP enabled. A missing DLP flag counts as disabled.
            if (itemsToShare.Any(i => i.IsConnectorItem()))
            {
                return !this.identityService.AppUser.Account.Preferences.EnableDLP.GetValueOrDefault();
            }

            return true;
        }

        /// <summary>
        /// Returns the two account capability checks used by the error mapping. When Item1 is
        /// false, callers report SendCapabilityRequired; when Item2 is false, they report
        /// SendLinkForFilesCapabilityRequired.
        /// </summary>
        private async Task<(bool, bool)> ShareAccessCapability()
        {
            var caps = await this.capabilityService.GetAccountCapabilities(true);
            return (caps.SupportsGetSendLink(),caps.SupportsSharingSend());

        }
    }
}
