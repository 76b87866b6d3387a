/*
 * An immutable message that pairs an item view model with the context menu action to start; both
 * are set only in the constructor.
 */
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Messages
{
	public class ContextMenuActionStartMessage
	{
		public SfWindowsItemViewModel ViewModel { get; }

		public ContextMenuAction Action { get; }

		public ContextMenuActionStartMessage(SfWindowsItemViewModel viewModel, ContextMenuAction action)
		{
			ViewModel = viewModel;
			Action = action;
		}
	}
}
