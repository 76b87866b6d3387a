/*
 * Carries share settings between the UI, ItemShareService and the API request. Nullable settings
 * use null to mean "not chosen": ItemShareService fills them from saved preferences laid over
 * Default, and when saving it keeps the stored value for any null field. The two option lists are
 * created once in the constructor and are never replaced, only cleared and refilled.
 */
using System.Collections.Generic;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Models;

namespace MeldaRix.Client.Windows.Ui.Services.Share
{
    public class ShareOptions
    {
        /// <summary>
        /// Fallback values that Default copies into each new instance.
        /// </summary>
        private const bool DefaultSendMeACopy = false;
        private const bool DefaultNotifyMe = false;
        private const bool DefaultSendAnonymous = false;
        private const bool DefaultRequireRecipientLogin = false;
        private const int DefaultMaxDownloads = -1;
        private const bool DefaultLinkToLatest = true;
        private const bool DefaultEncryptEmail = false;
        private const bool DefaultViewOnly = false;

        public bool? NotifyMeOnDownload { get; set; }
        public bool? RequireRecipientLogin { get; set; }
        public bool? SendMeACopy { get; set; }
        public int? MaxDownloads { get; set; }
        public bool? LinkToLatest { get; set; }
        public bool? ViewOnly { get; set; }
        public bool? EncryptEmail { get; set; }
        public int? ExpirationDays { get; set; }
        public bool? SendAnonymous { get; set; }
        public bool EffectiveLinkToLatest { get; set; }
        /// <summary>
        /// The download limit sent with a share after OverrideShareOptionsIfNeeded; -1 is unlimited.
        /// </summary>
        public int EffectiveMaxDownloads { get; set; }
        public ShareAccessRight? ShareAccessRight { get; set; }
        public ShareAccessLevel? ShareAccessLevel { get; set; }

        public AccountPreferences? UserAccountPreferences { get; set; }
        public List<ShareExpiration> ShareExpireOptions { get; }
        public List<ShareAccessRight> ShareAccessRights { get; }

        public bool SupportsSendByStream { get; set; }

        public ShareOptions()
        {
            ShareExpireOptions = new List<ShareExpiration>();
            ShareAccessRights = new List<ShareAccessRight>();
        }

        /// <summary>
        /// Each access builds a new instance, so callers may change it without affecting later
        /// reads. Expiration, access right, access level and account preferences stay null here.
        /// </summary>
        public static ShareOptions Default => new ShareOptions
        {
            NotifyMeOnDownload = DefaultNotifyMe,
            RequireRecipientLogin = DefaultRequireRecipientLogin,
            SendMeACopy = DefaultSendMeACopy,
            MaxDownloads = DefaultMaxDownloads,
            LinkToLatest = DefaultLinkToLatest,
            ViewOnly = DefaultViewOnly,
            EncryptEmail = DefaultEncryptEmail,
            SendAnonymous = DefaultSendAnonymous
        };
    }
}
