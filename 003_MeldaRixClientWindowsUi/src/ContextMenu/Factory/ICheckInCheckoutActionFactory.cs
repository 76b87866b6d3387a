using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    /// <summary>
    /// Returns actions that run later through Execute. IContextMenuActionFactory declares the same
    /// four methods with identical signatures.
    /// </summary>
    public interface ICheckinCheckoutActionFactory
    {
        /// <summary>
        /// Gets the discard check out action.
        /// </summary>
        IContextMenuAction GetDiscardCheckOut(FileSystemFile fileToDiscard);

        /// <summary>
        /// Gets the check out with prompt action.
        /// </summary>
        IContextMenuAction GetCheckOutWithPrompt(FileSystemFile fileToCheckOut);

        /// <summary>
        /// Gets the check out action with no user input.
        /// </summary>
        IContextMenuAction GetSilentCheckOut(FileSystemFile fileToCheckOut);

        /// <summary>
        /// Gets the check in action.
        /// </summary>
        IContextMenuAction GetCheckIn(FileSystemFile fileToCheckIn);
    }
}
