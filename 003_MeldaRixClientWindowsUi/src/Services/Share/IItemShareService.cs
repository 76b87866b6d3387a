/*
 * Declares the operations behind share and request links. Options are read with GetCurrentOptions,
 * adjusted from an existing share or by OverrideShareOptionsIfNeeded, and passed to the create or
 * update calls. Each create and update call returns the resulting share together with a
 * ShareResult.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Enums;

namespace MeldaRix.Client.Windows.Ui.Services.Share
{
    /// <summary>
    /// Creates and updates share and request links, and keeps the user's share options.
    /// </summary>
    public interface IItemShareService
    {
        /// <summary>
        /// The flag lets the caller ask for cached access rights instead of fresh ones.
        /// </summary>
        Task<ShareOptions> GetCurrentOptions(ShareActionType shareActionType, bool useAccessRightCache = false);

        void UpdateOptionsFromShare(Api.Client.Models.Share share, ShareOptions options);

        Task SaveOptions(ShareOptions shareOptions, bool saveExpirationOptions);

        void OverrideShareOptionsIfNeeded(ShareOptions shareOptions, Folder parent, IList<Item> itemsToShare, SendType sendType, bool isPersistent = false);

        /// <summary>
        /// Pairs with the saveExpirationOptions argument of SaveOptions.
        /// </summary>
        bool ShouldSaveExpirationOptions(Folder parent, IList<Item> itemsToShare, SendType sendType);

        Task<(Api.Client.Models.Share, ShareResult)> CreateShare(Folder parent, IList<Item> itemsToShare, ShareOptions shareOptions, SendType sendType, bool? isPersistentLink = null);

        Task<(Api.Client.Models.Share, ShareResult)> CreateRequest(Folder parent, ShareOptions shareOptions, SendType sendType);

        Task<(Api.Client.Models.Share, ShareResult)> UpdateShare(Api.Client.Models.Share share, Folder parent, IList<Item> itemsToShare, ShareOptions shareOptions, SendType sendType, bool? appendItemsToFeed = null);

        Task<(Api.Client.Models.Share, ShareResult)> UpdateRequest(Api.Client.Models.Share share, Folder parent, ShareOptions shareOptions, SendType sendType);

        /// <summary>
        /// Separate checks for the edit and view paths, both taking the items to be shared.
        /// </summary>
        bool IsSupportedForEdit(IList<Item> itemsToShare);

        bool IsSupportedForView(IList<Item> itemsToShare);
    }
}
