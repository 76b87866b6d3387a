/*
 * Works out which context-menu actions to block when the user is over a hard quota. Request-link,
 * request-email and upload actions are blocked only when the current user is over quota and the
 * first selected item sits under a top-level folder that the local item service reports as a
 * personal folder. In every other case the result is Unspecified, and no action is blocked.
 */
namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    using System.Collections.Generic;
    using System.Linq;
    using MeldaRix.Api.Client.Extensions;
    using MeldaRix.Client.Windows.Cbfs.Local;
    using MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota;
    using MeldaRix.Client.Windows.Models.App;
    using MeldaRix.Client.Windows.Models.Extensions;
    using MeldaRix.Client.Windows.Ui.Enums;

    public class HardQuotaActionBlacklist : IContextMenuActionBlacklist
    {
        private static readonly ContextMenuAction BlacklistedActions = ContextMenuAction.RequestEmail |
                                                                       ContextMenuAction.RequestCopyLink |
                                                                       ContextMenuAction.RequestEmailApp |
                                                                       ContextMenuAction.Upload;

        private readonly ILocalItemService localItemService;
        private readonly IHardQuotaService hardQuotaService;

        public HardQuotaActionBlacklist(IHardQuotaService hardQuotaService, ILocalItemService localItemService)
        {
            this.hardQuotaService = hardQuotaService;
            this.localItemService = localItemService;
        }

        public ContextMenuAction GetBlacklistedActions(IReadOnlyList<IFileSystemItem> selectedItems)
        {
            // Being under quota or having an empty selection blocks nothing. The count check also
            // guards the [0] index below.
            if (!hardQuotaService.UserIsOverQuota || selectedItems.Count == 0)
            {
                return ContextMenuAction.Unspecified;
            }

            // Only the first selected item is examined, and the rest of a multi-selection inherits
            // its result.
            var path = selectedItems[0].LocalPath;

            if (!PathContainsPersonalFolder(path))
            {
                return ContextMenuAction.Unspecified;
            }

            return BlacklistedActions;
        }

        private bool PathContainsPersonalFolder(Models.Types.InternalPath path)
        {
            // If the root segment renders as null or empty text, the path is treated as not
            // personal.
            var root = path.Segments.FirstOrDefault().ToString();

            if (string.IsNullOrEmpty(root))
            {
                return false;
            }

            // Builds the top-level folder path from the root segment alone. For segments ["Team",
            // "Reports", "q1.xlsx"], the folder looked up is "Team".
            var inBoxPath = default(Models.Types.InternalPath).GetChildPath(new Models.Types.FileName(root));

            return localItemService.Get<FileSystemFolder>(inBoxPath).IsPersonalFolder();
        }
    }
}
