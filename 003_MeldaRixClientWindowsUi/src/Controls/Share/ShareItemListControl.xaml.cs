/*
 * Code-behind for the selected-items list. It exposes view-only warning text as dependency
 * properties and passes user actions to its host as BrowseClick, HideDragDrop and
 * ShowMessageOptions events. When any of its three warning elements is visible, it asks the host
 * to hide the drag-drop adorner and scrolls the item list into view. The warning text is rebuilt
 * from resources each time the view-only warning appears, using the current ShareActionType.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using MeldaRix.Api.Client.Models;

    /// <summary>
    /// Interaction logic for ShareItemListControl.xaml
    /// </summary>
    public partial class ShareItemListControl
    {
        public ShareItemListControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Raised from BetterButton_Click with the original routed args.
        /// </summary>
        public event RoutedEventHandler BrowseClick;
        /// <summary>
        /// Raised when a warning appears, so the host can clear the drop adorner that would cover
        /// it.
        /// </summary>
        public event EventHandler HideDragDrop;
        /// <summary>
        /// Raised when the highlighted link inside the view-only warning is clicked.
        /// </summary>
        public event RoutedEventHandler ShowMessageOptions;

        public bool SupportsMultipleItems
        {
            get => (bool)this.GetValue(SupportsMultipleItemsProperty);
            set => this.SetValue(SupportsMultipleItemsProperty, value);
        }

        public static readonly DependencyProperty SupportsMultipleItemsProperty =
            DependencyProperty.Register(nameof(SupportsMultipleItems), typeof(bool), typeof(ShareItemListControl), new PropertyMetadata(false));

        public ShareActionType ShareActionType
        {
            get => (ShareActionType)this.GetValue(ShareTypeProperty);
            set => this.SetValue(ShareTypeProperty, value);
        }

        public static readonly DependencyProperty ShareTypeProperty =
            DependencyProperty.Register(nameof(ShareActionType), typeof(ShareActionType), typeof(ShareItemListControl), new PropertyMetadata(ShareActionType.Email));

        private void BetterButton_Click(object sender, RoutedEventArgs e)
        {
            this.BrowseClick?.Invoke(this, e);
        }
        
        public string ViewOnlyShareErrorMessage
        {
            get => (string)this.GetValue(ViewOnlyShareErrorMessageProperty);
            set => this.SetValue(ViewOnlyShareErrorMessageProperty, value);
        }

        public static readonly DependencyProperty ViewOnlyShareErrorMessageProperty =
            DependencyProperty.Register(nameof(ViewOnlyShareErrorMessage), typeof(string), typeof(ShareItemListControl), new PropertyMetadata(string.Empty));

        public string ViewOnlyShareErrorHighlightText
        {
            get => (string)this.GetValue(ViewOnlyShareErrorHighlightTextProperty);
            set => this.SetValue(ViewOnlyShareErrorHighlightTextProperty, value);
        }

        public static readonly DependencyProperty ViewOnlyShareErrorHighlightTextProperty =
            DependencyProperty.Register(nameof(ViewOnlyShareErrorHighlightText), typeof(string), typeof(ShareItemListControl), new PropertyMetadata(string.Empty));

        private void OnErrorMessageDismissed(object sender, EventArgs args)
        {
            // After an error message is dismissed, the item list is scrolled back into view.
            this.SelectedItemsControl.BringIntoView();
        }

        private void WarningBorder_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // This checks the Visibility property, not IsVisible, so a border marked Visible
            // inside a hidden parent still rebuilds the text.
            if (this.ViewOnlyWarningBorder.Visibility == Visibility.Visible)
            {
                // Email shares name the message options; any other ShareActionType names the link
                // options.
                this.ViewOnlyShareErrorHighlightText = this.ShareActionType == ShareActionType.Email ? Resources.AppResources.Share_MessageOptions : Resources.AppResources.Share_LinkOptions;
                // The highlight text is placed into the resource's format string, so the same
                // phrase appears inside the message.
                this.ViewOnlyShareErrorMessage = string.Format(Resources.AppResources.ViewOnly_NotSupported, this.ViewOnlyShareErrorHighlightText);
            }

            // Any of the three warnings being visible is enough to hide the adorner.
            if (this.ViewOnlyWarningBorder.Visibility == Visibility.Visible || this.ZoneViolationMessageControl.Visibility == Visibility.Visible || this.EEViolationMessageControl.Visibility == Visibility.Visible)
            {
                this.HideDragDrop?.Invoke(this, EventArgs.Empty);
                this.SelectedItemsControl.BringIntoView();
            }
        }

        private void EditMessageOptionsLink_OnHighlightTextClick(object sender, RoutedEventArgs e)
        {
            this.ShowMessageOptions?.Invoke(this, e);
        }
    }
}
