/*
 * Wraps a list of item versions whose grid view is initialised on Loaded, when the visual tree
 * exists. The control registers for operation messages on Loaded and unregisters on Unloaded. List
 * selection changes are raised again with this control as sender. Note buttons open a notes
 * dialog. An EditNote message copies the selected current version's description onto the item.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Ui.Dialogs;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Interaction logic for VersionsListControl.xaml
    /// </summary>
    public partial class VersionsListControl : UserControl
    {
        public VersionsListControl()
        {
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            InitializeComponent();
        }

        private void ListControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Does nothing when there are no subscribers.
            if (SelectionChanged != null)
            {
                SelectionChanged(this, e);
            }
        }

        /// <summary>
        /// Returns the inner list's live selection collection, not a copy.
        /// </summary>
        public IList SelectedItems
        {
            get { return ListControl.SelectedItems; }
        }

        public event SelectionChangedEventHandler SelectionChanged;

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // Runs here because Initialize searches the list's visual tree, which does not exist
            // yet during the constructor.
            GridView.Initialize(ListControl);
            Ioc.Messenger.Register<IOperationMessage>(this, true, HandleOperationMessage);
        }

        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            Ioc.Messenger.Unregister(this);
        }

        private void ShowNote_Click(object sender, RoutedEventArgs e)
        {
            BetterButton button = e.Source as BetterButton;
            if (button != null && button.DataContext != null)
            {
                // if the current version, select it first
                ItemVersionViewModel vm = button.DataContext as ItemVersionViewModel;
                // Selecting the current version makes it SelectedItems[0], which
                // HandleOperationMessage reads when an EditNote message arrives.
                if (vm != null && vm.IsCurrent)
                {
                    ListControl.SelectedItem = vm;
                }
                // The cast throws when the button's DataContext does not implement INoteProvider.
                // Show opens the dialog without blocking.
                NotesDialog dlg = new NotesDialog((INoteProvider)button.DataContext, false);
                dlg.Show();
            }
        }

        /// <summary>
        /// Ignores every other operation, and any selection whose first item is not a version. Only
        /// the current version's description is copied, and the cast throws if DataContext is not
        /// an SfWindowsItemViewModel.
        /// </summary>
        private void HandleOperationMessage(IOperationMessage msg)
        {
            // since this is not a child of the ShareItemControl, which also responds to these messages like EditItem and EditNote, we may need to repeat a few of the actions?
            if (msg.Operation == MeldaRixOperation.EditNote
                && SelectedItems.Count > 0
                && SelectedItems[0] is ItemVersionViewModel)
            {
                ItemVersionViewModel current = (ItemVersionViewModel)SelectedItems[0];

                if (current.IsCurrent)
                {
                    ((SfWindowsItemViewModel) DataContext).Item.Description = current.Description;
                }
            }
        }
    }
}
