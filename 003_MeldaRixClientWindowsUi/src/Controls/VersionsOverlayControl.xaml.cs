/*
 * Shows an item's versions in an overlay, loads more versions as the list scrolls to its end,
 * mirrors the list selection into the view model, and drives the delete confirmation and result
 * dialogs from messenger messages. Messenger registration follows visibility: becoming visible
 * registers both handlers, and hiding or closing unregisters them. LoadAsync sets the DataContext
 * and must run before the scroll, selection or message handlers, all of which read ViewModel. When
 * a deletion removes the whole item, confirming the result dialog raises ItemDeleted and collapses
 * the overlay.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Dialogs;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Interaction logic for VersionsOverlayControl.xaml
    /// </summary>
    public partial class VersionsOverlayControl : UserControl
    {
        /// <summary>
        /// Raised with null event args, and only after a deletion message reported the item itself
        /// deleted and the user pressed OK on the result dialog.
        /// </summary>
        public event EventHandler ItemDeleted;
        /// <summary>
        /// Carries the message's flag from HandleItemVersionsDeletedMessage to OnVersionsDeleted,
        /// which runs later when OK is pressed.
        /// </summary>
        private bool isItemDeleted = false;
        /// <summary>
        /// Each scroll to the end asks for this many more than are shown, so with 20 shown the next
        /// request is for 40.
        /// </summary>
        public const int VersionsPageSize = 20;

        public VersionsOverlayControl()
        {
            InitializeComponent();

            IsVisibleChanged += VersionsOverlayControl_IsVisibleChanged;
        }

        private void VersionsOverlayControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unregistering first clears every earlier registration for this control, so the two
            // handlers are then registered afresh.
            if ((bool)e.NewValue)
            {
                UnregisterMessages();
                RegisterMessages();
            }

            else
            {
                UnregisterMessages();
            }
        }

        /// <summary>
        /// The selection and scroll handlers are removed before being added, so calling LoadAsync
        /// again on the same control still runs them once per event.
        /// </summary>
        public Task LoadAsync(VersionsViewModel item)
        {
            ViewModel = item;

            VersionsList.SelectionChanged -= VersionsList_SelectionChanged;
            VersionsList.SelectionChanged += VersionsList_SelectionChanged;
            VersionsList.ListControl.ScrollAtEnd -= ListControl_ScrollAtEnd;
            VersionsList.ListControl.ScrollAtEnd += ListControl_ScrollAtEnd;

            // Resets the paging flag so a newly loaded item can page again even if the previous
            // one ran out.
            MoreVersionsAvailable = true;
            return ViewModel.LoadAsync();
        }
        private void RegisterMessages()
        {
            Ioc.Messenger.TryRegisterOnUIThread<ItemVersionsDeletedMessage>(this, HandleItemVersionsDeletedMessage);
            Ioc.Messenger.TryRegisterOnUIThread<DeleteItemVersionsStartMessage>(this, HandleDeleteItemVersionsStartMessage);
        }

        private void UnregisterMessages()
        {
            Ioc.Messenger.Unregister(this);
        }

        private async void ListControl_ScrollAtEnd(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                // The count is taken before loading so that the check after the load can tell
                // whether anything new arrived.
                int totalVersionsShown = ViewModel.ItemVersions.Count();

                if (MoreVersionsAvailable)
                {
                    // Grab the next page worth of versions
                    await ViewModel.LoadVersionsAsync(totalVersionsShown + VersionsPageSize);

                    // Set a flag, if no more versions are available.
                    if (ViewModel.ItemVersions.Count() <= totalVersionsShown)
                    {
                        MoreVersionsAvailable = false;
                    }
                }
            }
            catch (ODataException odataException)
            {
                // Handle the error if the view is created before Item Versions are initiated.
                if (odataException.Code == HttpStatusCode.NotFound && !ViewModel.ItemVersions.Any())
                {
                    MoreVersionsAvailable = false;
                }
            }
            catch (Exception exception)
            {
                ViewModel.AppService.ReportingService.HandledException(exception);
            }
            finally
            {
                // The scroll event is marked handled whatever the outcome.
                e.Handled = true;
            }
        }

        private bool MoreVersionsAvailable { get; set; }

        private VersionsViewModel ViewModel
        {
            get { return DataContext as VersionsViewModel; }
            set { DataContext = value; }
        }

        private void HandleDeleteItemVersionsStartMessage(DeleteItemVersionsStartMessage msg)
        {
            // The request count is compared with the full list. For example, 3 of 3 selects the
            // all-versions text with the item name and app title, 2 of 5 selects the plural text,
            // and 1 of 5 keeps the single-version text.
            bool allVersionsWillBeDeleted = msg.NumberOfVersionsToBeDeleted == ViewModel.ItemVersions.Count;

            string confirmMessage = AppResources.Confirm_DeleteVersion_Description;

            if (allVersionsWillBeDeleted)
            {
                confirmMessage = string.Format(AppResources.Confirm_DeleteAllVersions_Description, ViewModel.Item.Name,
                    Globals.AppTitle);
            }
            else if (msg.NumberOfVersionsToBeDeleted > 1)
            {
                confirmMessage = AppResources.Confirm_DeleteVersions_Description;
            }
            // The deletion itself is left to DeleteVersionConfirmationCommand, which is bound to
            // this dialog's OK button.
            new MessageDialog(confirmMessage)
            {
                HasOkButton = true,
                HasCancelButton = true,
                OkCommandText = AppResources.Action_Delete,
                OkCommand = ViewModel.DeleteVersionConfirmationCommand
            }.Show();
        }

        private void VersionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var selectedViewModels = VersionsList.SelectedItems;
                var newViewModels = e.AddedItems?.OfType<ItemVersionViewModel>();
                var oldViewModels = e.RemovedItems?.OfType<ItemVersionViewModel>();

                // The per-item IsSelected flags are only changed while at least one item stays
                // selected in the list.
                if (selectedViewModels.Count > 0)
                {
                    if (newViewModels != null)
                    {
                        foreach (var newViewModel in newViewModels)
                        {
                            newViewModel.IsSelected = true;
                        }
                    }

                    if (oldViewModels != null)
                    {
                        foreach (var oldViewModel in oldViewModels)
                        {
                            oldViewModel.IsSelected = false;
                        }
                    }
                }

                // SelectedVersions is matched to the list's selection by Item.Id. The two commands
                // are then re-queried so that bound buttons are re-evaluated against the new
                // selection.
                ViewModel.SelectedVersions.SyncWith(VersionsList.SelectedItems.OfType<ItemVersionViewModel>(), (i, j) => i.Item.Id == j.Item.Id);
                
                ViewModel.DeleteVersionCommand.RaiseCanExecuteChanged();
                ViewModel.OpenVersionCommand.RaiseCanExecuteChanged();
            }
            catch (Exception ex)
            {
                ViewModel.AppService.ReportingService.HandledException(ex);
            }
            finally
            {
                e.Handled = true;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // This unregisters directly, in addition to the unregistration the visibility handler
            // performs when the control collapses.
            Ioc.Messenger.Unregister(this);
            Visibility = Visibility.Collapsed;
        }

        private void HandleItemVersionsDeletedMessage(ItemVersionsDeletedMessage msg)
        {
            isItemDeleted = msg.ItemDeleted;
            // An item deletion selects the item text. Otherwise the count picks the text: 1 gives
            // the singular version, and 4 gives the plural text formatted with 4.
            string prompt = isItemDeleted ? AppResources.Notification_ItemDeletedSuccessfully :
                string.Format(msg.NumberOfVersionsDeleted == 1 ? AppResources.Versions_Deleted_Single : AppResources.Versions_Deleted, msg.NumberOfVersionsDeleted);
            new MessageDialog(prompt)
            {
                // OnVersionsDeleted runs only when this dialog's OK command executes.
                OkCommand = new RelayCommand(OnVersionsDeleted)
            }.Show();
        }

        private void OnVersionsDeleted()
        {
            if (isItemDeleted)
            {
                ItemDeleted?.Invoke(this, null);
                Visibility = Visibility.Collapsed;
            }
            else if(ViewModel.ItemVersions.Count > 0)
            {
                // When versions remain, the first one in the list is marked current.
                ViewModel.ItemVersions.ElementAt(0).IsCurrent = true;
            }
        }
    }
}
