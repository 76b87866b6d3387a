/*
 * Builds the menu item view models for dashboard entries: for a recent file, given the
 * ContextMenuAction flags it supports, and for a recoverable error.
 */
using System.Collections.Generic;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    public interface IDashboardItemActionsProvider
    {
        IEnumerable<MenuItemActionViewModel> GetActionsForRecentFile(
            ContextMenuAction supportedActions,
            RecentFileViewModel viewModel);
        
        IEnumerable<MenuItemActionViewModel> GetActionsForRecoverableError(RecoverableErrorViewModel recoverableErrorViewModel);
    }
}
