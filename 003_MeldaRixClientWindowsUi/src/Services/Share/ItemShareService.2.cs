/*
 * Builds share options for the local user, writes them back to the user record, and creates or
 * updates share links through the API client. GetCurrentOptions lays the saved user preferences
 * over ShareOptions.Default and clamps the saved expiration to the account limit, while
 * SaveOptions writes the non-null choices back. Before sending, OverrideShareOptionsIfNeeded
 * narrows the expiration choices using the item, parent and account limits and sets stream
 * support. CreateShare and UpdateShare both go through GetShareLink. GetShareLink builds a Share
 * payload, picks a create or update query with a base URI taken from the items' parent folder, and
 * maps HTTP failures to ShareGenerationError values, retrying once on a 403.
 */
using System;
using System.Collections.Generic;
using MeldaRix.Api.Client;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Models;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.Services.Share
{
    public class ItemShareService : IItemShareService
    {
        private static readonly string LogTag = "[ItemShareService]";
        /// <summary>
        /// Fallback expiration limit in days, used when the account preferences give no
        /// ShareIDMaxExpirationDays.
        /// </summary>
        private const int DefaultMaxShareExpirationDays = 366;
        private readonly IInternalMeldaRixClient meldaRixClient;
        private readonly MeldaRix.Client.Services.IIdentityService identityService;
        private readonly ILocalUserService userService;
        private readonly ICapabilityService capabilityService;
        private readonly ILogger logger;

        public ItemShareService(IInternalMeldaRixClient meldaRixClient, MeldaRix.Client.Services.IIdentityService identityService,
            ILocalUserService userService, ICapabilityService capabilityService, ILogger logger)
        {
            this.meldaRixClient = meldaRixClient;
            this.identityService = identityService;
            this.userService = userService;
            this.logger = logger;
            this.capabilityService = capabilityService;
        }

        /// <summary>
        /// Returns ShareOptions.Default unchanged when there is no local user. Otherwise each saved
        /// user setting overrides its default, and a null saved setting keeps the default.
        /// </summary>
        public async Task<ShareOptions> GetCurrentOptions(ShareActionType shareActionType)
        {
            var shareOptions = ShareOptions.Default;

            var user = this.identityService.LocalUser;
            if (user == null)
            {
                this.logger.Error($"{LogTag} User is null, cannot get current options");
                return shareOptions;
            }
            // Fills in the AppUser's account and preferences from the server if they are not
            // loaded yet, and errors there are logged rather than thrown. The access-rights call
            // below has no such guard, so its exceptions reach the caller.
            await this.LoadUserAsync();
            var accessRights = await this.LoadAccessRightOptionsAsync(shareActionType);

            var currentOptions = new ShareOptions();
            currentOptions.ShareAccessRights.AddRange(accessRights);
            currentOptions.SendMeACopy = user.Send_SendMeACopy ?? shareOptions.SendMeACopy;
            currentOptions.NotifyMeOnDownload = user.Send_NotifyMeOnDownload ?? shareOptions.NotifyMeOnDownload;
            currentOptions.RequireRecipientLogin = user.Send_RequireRecipientLogin ?? shareOptions.RequireRecipientLogin;
            currentOptions.MaxDownloads = user.Send_MaxDownloads ?? shareOptions.MaxDownloads;
            currentOptions.LinkToLatest = user.Send_LinkToLatest ?? shareOptions.LinkToLatest;
            currentOptions.EncryptEmail = user.Send_EncryptEmail ?? shareOptions.EncryptEmail;
            // Anonymous sending is forced off whatever value is saved.
            currentOptions.SendAnonymous = false;
            currentOptions.ShareAccessLevel = user.Send_ShareAccessLevel;
            // Without a saved right, this falls back to the FullControl entry of the server list,
            // or to null if the server returned no such entry.
            currentOptions.ShareAccessRight = user.Send_ShareAccessRight ?? accessRights.FirstOrDefault(i => i.AccessRightType == ShareAccessRightType.FullControl);
            var accountPreferences = user.Account.Preferences;
            currentOptions.UserAccountPreferences = accountPreferences;
            var maxValidExp = accountPreferences.ShareIDMaxExpirationDays ?? DefaultMaxShareExpirationDays;
            // The maximum entry returned with the options is the value the saved expiration is
            // clamped to below.
            var (shareExpireOptions, maximumShareLinkExp) = ShareExpiration.GetExpirationOptions(maxValidExp);
            currentOptions.ShareExpireOptions.AddRange(shareExpireOptions);

            var maxValidExpDay = maximumShareLinkExp.ExpirationDays;
            var previousSavedExpDay = user.Send_Expiration ?? maxValidExpDay;

            // Clamping applies only when the account has a finite maximum. Example: with a maximum
            // of 30 and a saved value of 90 the result is 30, a saved Never value also becomes 30,
            // and a saved 14 stays 14. With no saved value the maximum is used.
            if (maxValidExpDay != ShareExpiration.Never.ExpirationDays)
            {
                if (previousSavedExpDay > maxValidExpDay)
                {
                    previousSavedExpDay = maxValidExpDay;
                }
                else if (previousSavedExpDay == ShareExpiration.Never.ExpirationDays)
                {
                    previousSavedExpDay = maxValidExpDay;
                }
            }

            currentOptions.ExpirationDays = previousSavedExpDay;

            return currentOptions;
        }

        /// <summary>
        /// A null field in shareOptions keeps the user's stored value, and the updated user is then
        /// persisted through the local user service.
        /// </summary>
        public async Task SaveOptions(ShareOptions shareOptions, bool saveExpirationOptions)
        {
            var user = this.identityService.LocalUser;
            if (user == null)
            {
                this.logger.Error($"{LogTag} User is null, cannot save options");
                return;
            }

            // Expiration is stored only when the caller asks for it or the app configuration
            // enables it, and it is never overwritten with null.
            if (saveExpirationOptions || AppConfig.SaveFileBoxExpirationOptions)
            {
                if (shareOptions.ExpirationDays != null)
                {
                    user.Send_Expiration = shareOptions.ExpirationDays;
                }
            }

            user.Send_NotifyMeOnDownload = shareOptions.NotifyMeOnDownload ?? user.Send_NotifyMeOnDownload;
            user.Send_RequireRecipientLogin = shareOptions.RequireRecipientLogin ?? user.Send_RequireRecipientLogin;
            user.Send_SendMeACopy = shareOptions.SendMeACopy ?? user.Send_SendMeACopy;
            user.Send_MaxDownloads = shareOptions.MaxDownloads ?? user.Send_MaxDownloads;
            user.Send_LinkToLatest = shareOptions.LinkToLatest ?? user.Send_LinkToLatest;
            // View-only is never stored as a preference; it is reset to false on every save.
            user.Send_ViewOnly = false;
            user.Send_EncryptEmail = shareOptions.EncryptEmail ?? user.Send_EncryptEmail;
            user.Send_ShareAccessLevel = shareOptions.ShareAccessLevel ?? user.Send_ShareAccessLevel;
            user.Send_ShareAccessRight = shareOptions.ShareAccessRight ?? user.Send_ShareAccessRight;

            await this.userService.UpdateUserAsync(user);
            this.logger.Debug($"{LogTag} Updated user object with new options");
        }

        /// <summary>
        /// Replaces the expiration choices and sets SupportsSendByStream. SupportsSendByStream is
        /// true when the item list is null or empty.
        /// </summary>
        public void OverrideShareOptionsIfNeeded(ShareOptions shareOptions, Folder parent, IList<Item> itemsToShare, SendType sendType)
        {
            this.UpdateExpirationOptions(shareOptions, parent, itemsToShare, sendType);
            shareOptions.SupportsSendByStream = itemsToShare.IsNullOrEmpty() || this.CanSendItemsByStream(itemsToShare);
        }

        /// <summary>
        /// Returns false when itemsToShare is null, when the parent is a file box and the send type
        /// uses parent info (any type but RequestItems), or when the parent of any item is a file
        /// box.
        /// </summary>
        public bool ShouldSaveExpirationOptions(Folder parent, IList<Item> itemsToShare, SendType sendType)
        {
            var useParent = this.UseParentExpirationInfo(sendType);
            if (itemsToShare == null || (useParent && parent.IsFileBox()) || itemsToShare.Any(i => i.Parent.IsFileBox()))
            {
                return false;
            }

            return true;
        }

        public async Task<(Share, ShareGenerationError)> CreateShare(Folder parent, IList<Item> itemsToShare, ShareOptions shareOptions, SendType sendType)
        {
            return await GetShareLink(parent, itemsToShare, shareOptions, sendType);
        }

        /// <summary>
        /// Takes the same path as CreateShare, but passing the existing share's URL makes
        /// GetShareLink build an update query instead of a create.
        /// </summary>
        public async Task<(Share, ShareGenerationError)> UpdateShare(Share share, Folder parent, IList<Item> itemsToShare, ShareOptions shareOptions, SendType sendType)
        {
            return await GetShareLink(parent, itemsToShare, shareOptions, sendType, share.url);
        }

        /// <summary>
        /// isRetry limits the 403 path to one extra attempt with the same arguments.
        /// </summary>
        private async Task<(Share, ShareGenerationError)> GetShareLink(Folder parent, IList<Item> itemsToShare, ShareOptions shareOptions, SendType sendType, Uri existingShareUrl = null, bool isRetry = false)
        {
            var selectedSendType = IsViewOnly(shareOptions, sendType) ? SendType.SendViewOnly : sendType;

            // Items are linked by StreamID only if the option is on and every item has one. A
            // single item without a StreamID makes all of them use their plain Id.
            bool canLinkToLatestStreamID = shareOptions.LinkToLatest.GetValueOrDefault() && !itemsToShare.Any(x => x.StreamID == null);

            // The payload carries new Item objects that hold only Id and url, not the caller's
            // items. A null ExpirationDays is treated as 0 days before it is converted to a date.
            var share = new Share
            {
                expirationDate = GetExpirationDate(shareOptions.ExpirationDays.GetValueOrDefault()),
                Items = itemsToShare.Select(x =>
                {
                    return new Item
                    {
                        Id = canLinkToLatestStreamID ? x.StreamID : x.Id,
                        url = x.url
                    };
                }).ToList(),
                Shareholders = null,
                MaxDownloads = shareOptions.MaxDownloads,
                LinkToLatest = shareOptions.LinkToLatest,
                SendViewOnly = IsViewOnly(shareOptions, sendType),
                RequireLogin = shareOptions.RequireRecipientLogin,
                EncryptEmail = shareOptions.EncryptEmail,
                SendAnonymous = false
            };

            // Only the single selected right is sent, not the list of offered rights.
            if (shareOptions.ShareAccessRight != null)
            {
                share.ShareAccessRights.Add(shareOptions.ShareAccessRight);
            }

            var query = await this.GenerateLinkQuery(parent, itemsToShare, shareOptions, share, existingShareUrl);

            try
            {
                var result = await query.ExecuteAsync();

                return (result, ShareGenerationError.Success);
            }
            catch (ODataException ex)
            {
                // An OData error without a status code is not logged here and falls through to the
                // generic Failure result at the end.
                if (ex.StatusCode.HasValue)
                {
                    this.logger.Error(ex, $"{LogTag} Got an exception while sending a share");
                    switch (ex.StatusCode.Value)
                    {
                        // On a 403 the account capabilities are read again. If both send
                        // capabilities are reported and this is the first attempt, the whole
                        // request is rebuilt and sent again; otherwise the result is Failure.
                        case 403:
                            var (supportsCreateSendFile, supportsGetSendFile) = await this.ShareAccessCapability();
                            if (!isRetry && supportsCreateSendFile && supportsGetSendFile)
                            {
                                return await this.GetShareLink(parent, itemsToShare, shareOptions, sendType, existingShareUrl, true);
                            }
                            return (null, ShareGenerationError.Failure);

                        // 413 and 416 map to their own error values, and any other status is a
                        // plain Failure.
                        case 413:
                            return (null, ShareGenerationError.NodeOutOfSpace);

                        case 416:
                            return (null, ShareGenerationError.FilterExtensionsDisabled);

                        default:
                            return (null, ShareGenerationError.Failure);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions other than OData errors are logged and reported as Failure instead of
                // being thrown.
                this.logger.Error(e, $"{LogTag} Unknown Exception while click share link: {e}");
            }

            return (null, ShareGenerationError.Failure);
        }

        /// <summary>
        /// View-only applies only when the account enables it, the send type is view-only or mixed,
        /// and the chosen access right is ViewOnline. A missing right means not view-only.
        /// UserAccountPreferences must already be set, as GetCurrentOptions does.
        /// </summary>
        private bool IsViewOnly(ShareOptions shareOptions, SendType sendType)
        {
            if (!shareOptions.UserAccountPreferences.EnableViewOnly.GetValueOrDefault())
            {
                return false;
            }

            if (sendType != SendType.SendViewOnly && sendType != SendType.SendMixed)
            {
                return false;
            }

            var accessRights = shareOptions.ShareAccessRight;
            if (accessRights == null)
            {
                return false;
            }

            return accessRights.AccessRightType.Enum == ShareAccessRightType.ViewOnline;
        }

        /// <summary>
        /// The Never value maps to DateTime.MaxValue. Any other count is added to the current local
        /// time, so 7 gives now plus seven days.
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
        /// Notify-on-download counts as false when it is unset. When a base URI is found from the
        /// items' parent folder, it is applied to the query.
        /// </summary>
        private async Task<IQuery<Share>> GenerateLinkQuery(Folder parent, IList<Item> itemsToShare, ShareOptions shareOptions, Share share, Uri existingShareLink)
        {
            IQuery<Share> query;
            if (existingShareLink == null)
            {
                query = this.meldaRixClient.Shares.Create(share, shareOptions.NotifyMeOnDownload.GetValueOrDefault(), false);
            }
            else
            {
                query = this.meldaRixClient.Shares.Update(existingShareLink, share, shareOptions.NotifyMeOnDownload.GetValueOrDefault());
            }

            var baseUri = await this.GetParentUri(parent, itemsToShare);
            if (baseUri != null)
            {
                query.WithBaseUri(baseUri);
            }

            return query;
        }

        /// <summary>
        /// Uses the first item's parent when that is a Folder, and otherwise the given parent. For
        /// a folder with remote children, the folder is reloaded with Redirection expanded if
        /// Redirection is not loaded, and the redirection URI is preferred over the folder's own
        /// url.
        /// </summary>
        private async Task<Uri> GetParentUri(Folder parent, IList<Item> itemsToShare)
        {
            var itemParent = (itemsToShare.FirstOrDefault()?.Parent as Folder) ?? parent;
            if (itemParent.HasRemoteChildren == true)
            {
                if (itemParent.Redirection == null)
                {
                    itemParent = (Folder)await this.meldaRixClient.Items.Get(itemParent.GetObjectUri(true), false)
                                                     .Expand("Redirection")
                                                     .ExecuteAsync();
                }

                return itemParent.Redirection?.Uri ?? itemParent.url;
            }

            return itemParent.url;
        }

        /// <summary>
        /// Request-items sends ignore the target folder's expiration and file-box state, and every
        /// other send type uses them.
        /// </summary>
        private bool UseParentExpirationInfo(SendType sendType)
        {
            return sendType != SendType.RequestItems;
        }

        /// <summary>
        /// Loads the whole account, with security settings and preferences, when none is cached, or
        /// just the preferences when only those are missing. An account that already has
        /// preferences causes no request.
        /// </summary>
        private async Task LoadUserAsync()
        {
            var returnValue = identityService.AppUser;
            try
            {
                if (returnValue.Account == null)
                {
                    returnValue!.Account!
                    = await this.meldaRixClient.Accounts.Get()
                          .Expand("MobileSecuritySettings,Preferences")
                          .ExecuteAsync();
                }
                else if (returnValue.Account.Preferences == null)
                {
                    returnValue.Account.Preferences = await this.meldaRixClient.Accounts.GetPreferences().ExecuteAsync();
                }
            }

            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} error in loading User object");
            }
        }

        /// <summary>
        /// Asks the server for the access rights valid for this action type and returns them as a
        /// list.
        /// </summary>
        private async Task<List<ShareAccessRight>> LoadAccessRightOptionsAsync(ShareActionType shareActionType)
        {
            var result = await this.meldaRixClient.Shares.GetAccessRights(shareActionType).ExecuteAsync();
            return result.Feed.ToList();
        }

        /// <summary>
        /// Works out the tightest expiration limit in days and rebuilds the offered choices from
        /// it. It starts from the account maximum or 366, lowers it to the fewest whole days left
        /// on any item with a real expiry date, and then lowers it to the parent's ExpirationDays
        /// when the parent is used. A value of -1 counts as unbounded and is replaced by any item
        /// or parent limit.
        /// </summary>
        private void UpdateExpirationOptions(ShareOptions shareOptions, Folder parent, IList<Item> itemsToShare, SendType sendType)
        {
            var parentToUse = this.UseParentExpirationInfo(sendType) ? parent : null;

            int minValidExp = this.identityService.AppUser?.Account?.Preferences?.ShareIDMaxExpirationDays ?? DefaultMaxShareExpirationDays;

            // Items with no expiry date default to DateTime.MaxValue, so the year filter drops
            // them along with any date in year 9999.
            var filteredItems = itemsToShare?.Where(i => i.ExpirationDate.GetValueOrDefault(DateTime.MaxValue).Year < 9999).ToList();
            if (!filteredItems.IsNullOrEmpty())
            {
                // TimeSpan.Days truncates, so an item expiring in 9.6 days counts as 9. Example:
                // an account limit of 30, items at 9.6 and 20 days, and a parent at 7 give a limit
                // of 7.
                var minExp = filteredItems!.Select(i => (i.ExpirationDate.GetValueOrDefault() - DateTime.UtcNow).Days).Min();
                if (minValidExp == -1 || minValidExp > minExp)
                {
                    minValidExp = minExp;
                }
            }

            // A parent with no ExpirationDays, or no parent in use, becomes -1 and leaves the
            // limit unchanged.
            var parentExpiration = parentToUse?.ExpirationDays ?? -1;
            if (parentExpiration != -1)
            {
                if (minValidExp == -1 || minValidExp > parentExpiration)
                {
                    minValidExp = parentExpiration;
                }
            }

            // Only the option list is kept, and the maximum option returned with it is discarded
            // here.
            var (availableShareExpirationOptions, _) = ShareExpiration.GetExpirationOptions(minValidExp);
            var expirationOptions = availableShareExpirationOptions.ToList();
            shareOptions.ShareExpireOptions.Clear();
            shareOptions.ShareExpireOptions.AddRange(expirationOptions);
        }

        /// <summary>
        /// Stream sending needs at least one item whose cached capabilities include SendByStream.
        /// If any item is a connector item, DLP must also be off in the account preferences.
        /// </summary>
        private bool CanSendItemsByStream(IList<Item> itemsToShare)
        {
            var result = itemsToShare
                .Select(i => this.capabilityService.GetCachedCapabilities(i))
                .Any(i => i.ContainsKey(CapabilityName.SendByStream));

            if (!result)
            {
                return false;
            }

            // Only DLP left to determine
            if (itemsToShare.Any(i => i.IsConnectorItem()))
            {
                return !this.identityService.AppUser!.Account!.Preferences!.EnableDLP.GetValueOrDefault();
            }

            return true;
        }

        /// <summary>
        /// Reads the account capabilities and reports the two send-related values that the 403
        /// retry checks.
        /// </summary>
        private async Task<(bool supportsCreateSendFile, bool supportsGetSendFile)> ShareAccessCapability()
        {
            var itemCapabilities = await this.capabilityService.GetAccountCapabilities(true);
            return (itemCapabilities.SupportsGetSendLink(), itemCapabilities.SupportsSharingSend());
        }
    }
}
