/*
 * Hosts a drop zone for picking files to upload, and shows or hides its drag-drop adorner
 * depending on whether the upload view model already holds selected items. The constructor builds
 * the adorner and the drop target. Loaded, Unloaded and DataContextChanged keep one subscription
 * to the view model's SelectedItemsChanged event. That event, a click on the adorner, and the
 * browse button each toggle the drop target's ManualShow flag and then show or hide the adorner.
 * Files chosen in the dialog are passed to the view model through AddPaths.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    using System;
    using System.Collections.Specialized;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media;
    using MeldaRix.Api.Client.Models;
    using MeldaRix.Client.Commands;
    using MeldaRix.Client.Core.Injection;
    using MeldaRix.Client.Core.Services;
    using MeldaRix.Client.Infrastructure.Ui;
    using Ui.Controls.DragDrop;
    using Ui.Enums;
    using Ui.Services;
    using ViewModels;

    public partial class ShareDropControl
    {
        /// <summary>
        /// Drop target wrapped around DropContainer, and the adorner it shows or hides; every
        /// visibility change in this class goes through it.
        /// </summary>
        private readonly Helpers.DragDropTarget dropTarget;

        private readonly DragDropAdorner dropAdorner;
        /// <summary>
        /// Resolved lazily, so the service locator is first queried when SelectedItemsChanged
        /// fires, not at construction time.
        /// </summary>
        private readonly Lazy<IUIDispatcherService> dispatcherService;

        public ShareDropControl()
        {
            // Handlers are attached before InitializeComponent, so a DataContext set during
            // initialization is still seen.
            this.DataContextChanged += this.ShareDropControl_DataContextChanged;
            this.Loaded += this.ShareDropControl_Loaded;
            this.Unloaded += this.ShareDropControl_Unloaded;

            InitializeComponent();

            this.dispatcherService = new Lazy<IUIDispatcherService>(() => ServiceLocator.Current.GetInstance<IUIDispatcherService>());

            this.dropAdorner = new DragDropAdorner();
            // FindResource throws if the key is missing; the as-cast yields null if the resource
            // is not a Style.
            this.dropAdorner.Style = this.FindResource("ShareDragDropAdorner") as Style;
            // Clicking the adorner's command opens the same file dialog that the browse path uses.
            this.dropAdorner.ClickCommand = new AsyncRelayCommand(this.ShowFileDialog);

            this.dropAdorner.MouseLeftButtonDown += this.DropTarget_MouseLeftButtonDown;

            // Keeps the adorner's orientation in step with this control's Orientation dependency
            // property.
            this.dropAdorner.SetBinding(
                DragDropAdorner.OrientationProperty,
                new Binding(nameof(this.Orientation))
                {
                    Source = this
                });

            this.dropTarget = new Helpers.DragDropTarget(this.DropContainer, this.dropAdorner, true);

            this.dropTarget.DroppableResolutionMode = DroppableResolutionMode.Simple;
            this.dropTarget.Show();

            // Plain CLR property, true by default; it only feeds Multiselect on the file dialog.
            this.SupportsMultipleItems = true;
        }

        public bool SupportsMultipleItems { get; set; }

        private void ShareDropControl_Loaded(object sender, RoutedEventArgs e)
        {
            // AdornerMargin has no change callback, so its value reaches the adorner only here and
            // in AdornerStyle_Changed.
            this.dropAdorner.Padding = this.AdornerMargin;

            if (this.DataContext is UploadExternalFilesViewModel vm)
            {
                // Removing before adding keeps exactly one subscription when both Loaded and
                // DataContextChanged attach to the same view model.
                vm.SelectedItemsChanged -= this.SelectedItemsChanged;
                vm.SelectedItemsChanged += this.SelectedItemsChanged;
            }
        }

        private void ShareDropControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is UploadExternalFilesViewModel vm)
            {
                // Detaches so a view model that outlives the control stops calling back into it.
                vm.SelectedItemsChanged -= this.SelectedItemsChanged;
            }
        }

        private void ShareDropControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is UploadExternalFilesViewModel oldvm)
            {
                oldvm.SelectedItemsChanged -= this.SelectedItemsChanged;
            }

            if (e.NewValue is UploadExternalFilesViewModel vm)
            {
                // Same remove-then-add guard as in Loaded.
                vm.SelectedItemsChanged -= this.SelectedItemsChanged;
                vm.SelectedItemsChanged += this.SelectedItemsChanged;

                // ShowCommand on the adorner follows the new view model's CanUploadToDestination;
                // the binding is replaced on each view model change.
                Binding commandBinding = new Binding(nameof(vm.CanUploadToDestination))
                {
                    Source = vm
                };

                this.dropAdorner.SetBinding(DragDropAdorner.ShowCommandProperty, commandBinding);
            }
        }

        private void SelectedItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The adorner is a WPF element, so the work is sent through the dispatcher service
            // rather than run on whatever thread raised the event.
            this.dispatcherService.Value.CheckBeginInvokeOnUI(() =>
            {
                // Assumes the sender is the view model. With zero selected items the adorner is
                // forced visible; otherwise it is hidden.
                this.dropTarget.ManualShow = ((UploadExternalFilesViewModel)sender).SelectedItems.Count == 0;
                if (this.dropTarget.ManualShow)
                {
                    this.ShowDropAdorner();
                }
                else
                {
                    this.dropTarget.Hide();
                }
            });
        }

        /// <summary>
        /// Public entry point. It shows the adorner only when nothing is selected, and never hides
        /// it. DataContext must be an UploadExternalFilesViewModel.
        /// </summary>
        public void ShowDragDropAdorner()
        {
            this.dropTarget.ManualShow = ViewModel.SelectedItems.Count == 0;
            if (this.dropTarget.ManualShow)
            {
                this.ShowDropAdorner();
            }
        }

        public void HideDragDropAdorner()
        {
            this.dropTarget.Hide();
        }

        private void ShowDropAdorner()
        {
            // Translucent brush when items exist, opaque otherwise. The change handler and
            // ShowDragDropAdorner call this only when the count is zero, so the translucent branch
            // is reached from BrowseButton_Click.
            if (ViewModel.SelectedItems.Any())
            {
                this.dropAdorner.Background = this.FindResource("DragDropTranslucentBackgroundBrush") as SolidColorBrush;
            }
            else
            {
                this.dropAdorner.Background = this.FindResource("DragDropBackgroundBrush") as SolidColorBrush;
            }

            this.dropTarget.Show();
        }

        UploadExternalFilesViewModel ViewModel
        {
            get => (UploadExternalFilesViewModel)this.DataContext;
            set => this.DataContext = value;
        }

        private void DropTarget_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // With an empty selection, a click leaves the adorner in place as the only way to add
            // files.
            if (this.DataContext is UploadExternalFilesViewModel vm && vm.SelectedItems.Count == 0)
            {
                return;
            }

            this.dropTarget.ManualShow = false;
            this.dropTarget.Hide();
        }

        /// <summary>
        /// The async void handler is required by the routed event signature.
        /// </summary>
        [SuppressMessage(
            "Usage",
            "VSTHRD100:Avoid async void methods",
            Justification = "Suppressions added during CA convention cleanup for VSTHRD100. Avoid async void methods.")]
        private async void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // Persisted counter of browse clicks that showed the adorner instead of the dialog.
            SettingsProvider.UISettings.TryGetValue("ShareUploadButtonCount", out int browseClickedCount);

            // Example: a stored 2 shows the adorner and saves 3; from then on each click opens the
            // file dialog.
            if (browseClickedCount < 3)
            {
                this.dropTarget.ManualShow = true;
                this.ShowDropAdorner();
                SettingsProvider.UISettings["ShareUploadButtonCount"] = ++browseClickedCount;
                SettingsProvider.UISettings.Save();
            }
            else
            {
                this.dropTarget.ManualShow = false;
                await this.ShowFileDialog();
            }
        }

        private async Task ShowFileDialog()
        {
            // File existence, path existence and name validation are checked by the dialog before
            // it returns OK.
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog
            {
                Multiselect = this.SupportsMultipleItems,
                Filter = Resources.AppResources.ExecuteUploadCommand_All_files,
                Title = Resources.AppResources.ExecuteUploadCommand_Select_Files,
                CheckFileExists = true,
                CheckPathExists = true,
                ValidateNames = true
            };

            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Waits for AddPaths; SelectedItemsChanged then updates the adorner state.
                await this.ViewModel.AddPaths(openFileDialog.FileNames);
            }
        }

        public Thickness ListPadding
        {
            get => (Thickness)this.GetValue(ListPaddingProperty);
            set => this.SetValue(ListPaddingProperty, value);
        }

        public static readonly DependencyProperty ListPaddingProperty =
            DependencyProperty.Register(nameof(ListPadding), typeof(Thickness), typeof(ShareDropControl), new PropertyMetadata(default(Thickness)));

        public Orientation Orientation
        {
            get => (Orientation)this.GetValue(OrientationProperty);
            set => this.SetValue(OrientationProperty, value);
        }

        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(ShareDropControl), new PropertyMetadata(Orientation.Vertical));

        public Style AdornerStyle
        {
            get => (Style)this.GetValue(AdornerStyleProperty);
            set => this.SetValue(AdornerStyleProperty, value);
        }

        public static readonly DependencyProperty AdornerStyleProperty =
            DependencyProperty.Register(nameof(AdornerStyle), typeof(Style), typeof(ShareDropControl), new PropertyMetadata(null, AdornerStyle_Changed));

        /// <summary>
        /// A null style falls back to the default ShareDragDropAdorner resource, and the current
        /// AdornerMargin is applied to the adorner's Padding again.
        /// </summary>
        private static void AdornerStyle_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ShareDropControl dropControl)
            {
                dropControl.dropAdorner.Style = dropControl.AdornerStyle ?? dropControl.FindResource("ShareDragDropAdorner") as Style;
                dropControl.dropAdorner.Padding = dropControl.AdornerMargin;
            }
        }

        public bool ShowListSeparator
        {
            get => (bool)this.GetValue(ShowListSeparatorProperty);
            set => this.SetValue(ShowListSeparatorProperty, value);
        }

        public static readonly DependencyProperty ShowListSeparatorProperty =
            DependencyProperty.Register(nameof(ShowListSeparator), typeof(bool), typeof(ShareDropControl), new PropertyMetadata(false));

        public ShareActionType ShareActionType
        {
            get => (ShareActionType)this.GetValue(ShareTypeProperty);
            set => this.SetValue(ShareTypeProperty, value);
        }

        public static readonly DependencyProperty ShareTypeProperty =
            DependencyProperty.Register(nameof(ShareActionType), typeof(ShareActionType), typeof(ShareDropControl), new PropertyMetadata(ShareActionType.Email));

        /// <summary>
        /// Only hides the adorner; ManualShow keeps its last value.
        /// </summary>
        private void SelectedItemsList_OnHideDragDrop(object sender, EventArgs e)
        {
            this.dropTarget.Hide();
        }

        public Thickness AdornerMargin
        {
            get => (Thickness)this.GetValue(AdornerMarginProperty);
            set => this.SetValue(AdornerMarginProperty, value);
        }

        public static readonly DependencyProperty AdornerMarginProperty =
            DependencyProperty.Register(nameof(AdornerMargin), typeof(Thickness), typeof(ShareDropControl), new PropertyMetadata(new Thickness(30)));
    }
}
