/*
 * A dashboard actions provider that offers nothing: both methods ignore their inputs and return a
 * new empty list.
 */
using System.Collections.Generic;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    public class DashboardContextMenuProviderDisabled : IDashboardItemActionsProvider
    {
        public IEnumerable<MenuItemActionViewModel> GetActionsForRecoverableError(RecoverableErrorViewModel recoverableErrorViewModel)
        {
            // A new empty list rather than null, so callers can enumerate it without a null check.
            return new List<MenuItemActionViewModel>();
        }

        public IEnumerable<MenuItemActionViewModel> GetActionsForRecentFile(ContextMenuAction supportedActions, RecentFileViewModel viewModel)
        {
            return new List<MenuItemActionViewModel>();
        }
    }
}
