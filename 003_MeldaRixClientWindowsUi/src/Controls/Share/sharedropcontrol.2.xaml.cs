/*
 * Shows a drag-and-drop upload overlay over a share panel and opens a file picker when it is
 * clicked. The adorner and drop target are built once in the constructor. They are then shown or
 * hidden depending on whether the UploadExternalFilesViewModel in DataContext has any selected
 * items. Subscriptions to its SelectedItemsChanged event move with Loaded, Unloaded and
 * DataContext changes, and are always removed before being re-added so they never double up. The
 * browse button shows the overlay for its first three clicks, using a counter persisted in UI
 * settings, and after that opens the file dialog directly. Paths chosen in the dialog go to the
 * view model's AddPaths.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Windows.Ui.Controls.DragDrop;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Settings;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;

namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    public partial class ShareDropControl
    {
        public static readonly DependencyProperty ListPaddingProperty =
            DependencyProperty.Register(nameof(ListPadding), typeof(Thickness), typeof(ShareDropControl),
                new PropertyMetadata(default(Thickness)));

        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(ShareDropControl),
                new PropertyMetadata(Orientation.Vertical));

        /// <summary>
        /// Has a change callback that pushes the new style onto the adorner, so setting it from
        /// XAML restyles the overlay.
        /// </summary>
        public static readonly DependencyProperty AdornerStyleProperty =
            DependencyProperty.Register(nameof(AdornerStyle), typeof(Style), typeof(ShareDropControl),
                new PropertyMetadata(null, AdornerStyle_Changed));

        public static readonly DependencyProperty ShowListSeparatorProperty =
            DependencyProperty.Register(nameof(ShowListSeparator), typeof(bool), typeof(ShareDropControl),
                new PropertyMetadata(false));

        /// <summary>
        /// The field name differs from the registered name ShareActionType, which is the name
        /// bindings must use; the default is Email.
        /// </summary>
        public static readonly DependencyProperty ShareTypeProperty = DependencyProperty.Register(nameof(ShareActionType), typeof(ShareActionType), typeof(ShareDropControl),
                new PropertyMetadata(ShareActionType.Email));

        /// <summary>
        /// Defaults to 30 on every side; it is copied to the adorner's Padding on Loaded and again
        /// after every AdornerStyle change.
        /// </summary>
        public static readonly DependencyProperty AdornerMarginProperty = DependencyProperty.Register(nameof(AdornerMargin), typeof(Thickness), typeof(ShareDropControl),
                new PropertyMetadata(new Thickness(30)));

        private readonly DragDropTarget dropTarget;
        private readonly DragDropAdorner dropAdorner;

        public ShareDropControl()
        {
            DataContextChanged += ShareDropControl_DataContextChanged;
            Loaded += ShareDropControl_Loaded;
            Unloaded += ShareDropControl_Unloaded;

            InitializeComponent();

            // Built after InitializeComponent because DropContainer is a named XAML element that
            // only exists once the markup is loaded, and FindResource needs the control's
            // resources.
            dropAdorner = new DragDropAdorner
            {
                Style = FindResource("ShareDragDropAdorner") as Style,
                ClickCommand = new AsyncRelayCommand(ShowFileDialog),
            };
            // Clicking the overlay hides it only when items are already selected.
            dropAdorner.MouseLeftButtonDown += DropTarget_MouseLeftButtonDown;

            // The adorner's orientation follows this control's Orientation property through the
            // binding instead of being copied once.
            dropAdorner.SetBinding(DragDropAdorner.OrientationProperty, new Binding(nameof(Orientation)) { Source = this });

            dropTarget = new DragDropTarget(DropContainer, dropAdorner, true)
            {
                DroppableResolutionMode = DroppableResolutionMode.Simple,
            };
            // The overlay starts visible, which matches an empty selection before any view model
            // is attached.
            dropTarget.Show();
            SupportsMultipleItems = true;
        }

        public bool SupportsMultipleItems { get; set; }



        /// <summary>
        /// AdornerMargin is applied here as well as in the style callback, so a margin set from
        /// XAML takes effect even if AdornerStyle was never set. Removing the handler before adding
        /// it keeps a single subscription when DataContextChanged has already subscribed or Loaded
        /// fires again.
        /// </summary>
        private void ShareDropControl_Loaded(object sender, RoutedEventArgs e)
        {
            dropAdorner.Padding = AdornerMargin;

            if (DataContext is UploadExternalFilesViewModel viewModel)
            {
                viewModel.SelectedItemsChanged -= SelectedItemsChanged;
                viewModel.SelectedItemsChanged += SelectedItemsChanged;
            }
        }

        /// <summary>
        /// Pairs with Loaded, so a control removed from the tree stops receiving events and
        /// resubscribes if it is loaded again.
        /// </summary>
        private void ShareDropControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is UploadExternalFilesViewModel viewModel)
            {
                viewModel.SelectedItemsChanged -= SelectedItemsChanged;
            }
        }

        /// <summary>
        /// Moves the subscription from the old view model to the new one. It also binds the
        /// adorner's ShowCommand to CanUploadToDestination, so the click-to-browse command follows
        /// the destination state.
        /// </summary>
        void ShareDropControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is UploadExternalFilesViewModel oldContext)
            {
                oldContext.SelectedItemsChanged -= SelectedItemsChanged;
            }

            if (e.NewValue is UploadExternalFilesViewModel newContext)
            {
                newContext.SelectedItemsChanged -= SelectedItemsChanged;
                newContext.SelectedItemsChanged += SelectedItemsChanged;

                // Bind to the upload destination state to block drag-drop upload when uploading is not possible
                var binding = new Binding("CanUploadToDestination") { Source = newContext };
                dropAdorner.SetBinding(DragDropAdorner.ShowCommandProperty, binding);
            }
        }

        /// <summary>
        /// Collection changes may be raised off the UI thread, so the work is marshalled to the
        /// dispatcher. For example, removing the last item sets ManualShow to true and shows the
        /// overlay, and adding a first item sets it to false and hides it.
        /// </summary>
        private void SelectedItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                dropTarget.ManualShow = ((UploadExternalFilesViewModel)sender).SelectedItems.Count == 0;
                if (dropTarget.ManualShow)
                {
                    ShowDropAdorner();
                }
                else
                {
                    dropTarget.Hide();
                }
            });
        }

        /// <summary>
        /// Unlike the change handler, this never hides the overlay. With items selected it only
        /// clears ManualShow.
        /// </summary>
        public void ShowDragDropAdorner()
        {
            dropTarget.ManualShow = ViewModel.SelectedItems.Count == 0;

            if (dropTarget.ManualShow)
            {
                ShowDropAdorner();
            }
        }

        public void HideDragDropAdorner()
        {
            dropTarget.Hide();
        }

        /// <summary>
        /// Picks a translucent brush when items exist and the opaque brush when the list is empty.
        /// From SelectedItemsChanged it is only reached with zero items; the browse button can
        /// reach it with items.
        /// </summary>
        private void ShowDropAdorner()
        {
            if (ViewModel.SelectedItems.Any())
            {
                dropAdorner.Background = FindResource("DragDropTranslucentBackgroundBrush") as System.Windows.Media.SolidColorBrush;
            }
            else
            {
                dropAdorner.Background = FindResource("DragDropBackgroundBrush") as System.Windows.Media.SolidColorBrush;
            }

            dropTarget.Show();
        }

        /// <summary>
        /// Callers rely on DataContext being an UploadExternalFilesViewModel; any other non-null
        /// value makes the cast throw.
        /// </summary>
        private UploadExternalFilesViewModel ViewModel
        {
            get
            {
                return (UploadExternalFilesViewModel)DataContext;
            }
            set
            {
                DataContext = value;
            }
        }

        /// <summary>
        /// With an empty selection the overlay stays, because the drop area is the only content.
        /// Otherwise, or when DataContext is not the view model, the overlay is dismissed.
        /// </summary>
        private void DropTarget_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is UploadExternalFilesViewModel viewModel && viewModel.SelectedItems.Count == 0) return;

            dropTarget.ManualShow = false;
            dropTarget.Hide();
        }

        private async void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            /* For the first three clicks the drop area is shown so the user can learn about
             * drag and drop; after that the file dialog is opened directly. */

            SettingsProvider.UISettings.TryGetValue("ShareUploadButtonCount", out int attemptCount);
            // TryGetValue leaves the count at 0 when the key is missing. Stored values of 0, 1 and
            // 2 show the overlay and save 1, 2 and 3; once the value is 3, the dialog opens
            // instead.
            if (attemptCount < 3)
            {
                dropTarget.ManualShow = true;
                ShowDropAdorner();
                SettingsProvider.UISettings["ShareUploadButtonCount"] = ++attemptCount;
                SettingsProvider.UISettings.Save();
            }
            else
            {
                dropTarget.ManualShow = false;

                await ShowFileDialog();
            }
        }

        /// <summary>
        /// Multiselect follows SupportsMultipleItems, which the constructor sets to true.
        /// Cancelling the dialog adds nothing.
        /// </summary>
        private async Task ShowFileDialog()
        {
            var fileDialog = new System.Windows.Forms.OpenFileDialog
            {
                Multiselect = SupportsMultipleItems,
                Filter = AppResources.ExecuteUploadCommand_All_files,
                Title = AppResources.ExecuteUploadCommand_Select_Files,
                CheckFileExists = true,
                CheckPathExists = true,
                ValidateNames = true
            };

            if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // FileNames also holds the single path when multiselect is off.
                // ConfigureAwait(true) resumes on the UI thread after AddPaths.
                await ViewModel.AddPaths(fileDialog.FileNames).ConfigureAwait(true);
            }
        }

        public Thickness ListPadding
        {
            get { return (Thickness)GetValue(ListPaddingProperty); }
            set { SetValue(ListPaddingProperty, value); }
        }

        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        public Style AdornerStyle
        {
            get { return (Style)GetValue(AdornerStyleProperty); }
            set { SetValue(AdornerStyleProperty, value); }
        }

        private static void AdornerStyle_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ShareDropControl)d;
            // Setting AdornerStyle back to null restores the default ShareDragDropAdorner resource
            // style.
            control.dropAdorner.Style = control.AdornerStyle ?? control.FindResource("ShareDragDropAdorner") as Style;

            // After the style has set update the padding to our property
            control.dropAdorner.Padding = control.AdornerMargin;
        }

        public bool ShowListSeparator
        {
            get { return (bool)GetValue(ShowListSeparatorProperty); }
            set { SetValue(ShowListSeparatorProperty, value); }
        }

        public ShareActionType ShareActionType
        {
            get { return (ShareActionType)GetValue(ShareTypeProperty); }
            set { SetValue(ShareTypeProperty, value); }
        }

        /// <summary>
        /// Raised by the item list when a warning or violation message becomes visible, so the
        /// overlay gets out of the way of the message.
        /// </summary>
        private void SelectedItemsList_OnHideDragDrop(object sender, EventArgs e)
        {
            dropTarget.Hide();
        }

        public Thickness AdornerMargin
        {
            get { return (Thickness)GetValue(AdornerMarginProperty); }
            set { SetValue(AdornerMarginProperty, value); }
        }
    }
}
