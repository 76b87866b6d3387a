/*
 * Code-behind for the list of selected share items. It exposes dependency properties for
 * multi-item support, share type and the view-only warning text, and forwards its browse and
 * message-options clicks to the host as events. When a view-only, zone or EE violation message is
 * visible, it raises HideDragDrop so the host can remove its overlay, and it scrolls the item list
 * into view. The warning text is rebuilt from the current ShareActionType each time the warning
 * appears.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls.Share
{
    public partial class ShareItemListControl
    {
        public static readonly DependencyProperty SupportsMultipleItemsProperty =
            DependencyProperty.Register(nameof(SupportsMultipleItems), typeof(bool), typeof(ShareItemListControl),
            new PropertyMetadata(false));

        /// <summary>
        /// Registered under the CLR name ShareActionType despite the field name; the default is
        /// Email.
        /// </summary>
        public static readonly DependencyProperty ShareTypeProperty = DependencyProperty.Register(nameof(ShareActionType), typeof(ShareActionType), typeof(ShareItemListControl),
            new PropertyMetadata(ShareActionType.Email));

        public static readonly DependencyProperty ViewOnlyShareErrorMessageProperty =
            DependencyProperty.Register(nameof(ViewOnlyShareErrorMessage), typeof(string), typeof(ShareItemListControl),
            new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ViewOnlyShareErrorHighlightTextProperty =
            DependencyProperty.Register(nameof(ViewOnlyShareErrorHighlightText), typeof(string), typeof(ShareItemListControl),
                new PropertyMetadata(string.Empty));

        public event RoutedEventHandler BrowseClick;

        /// <summary>
        /// Raised whenever any of the three message elements is visible after a visibility change.
        /// </summary>
        public event EventHandler HideDragDrop;

        public event RoutedEventHandler ShowMessageOptions;

        public ShareItemListControl()
        {
            InitializeComponent();
        }

        public bool SupportsMultipleItems
        {
            get { return (bool)GetValue(SupportsMultipleItemsProperty); }
            set { SetValue(SupportsMultipleItemsProperty, value); }
        }

        public ShareActionType ShareActionType
        {
            get { return (ShareActionType)GetValue(ShareTypeProperty); }
            set { SetValue(ShareTypeProperty, value); }
        }

        public string ViewOnlyShareErrorMessage
        {
            get { return (string)GetValue(ViewOnlyShareErrorMessageProperty); }
            set { SetValue(ViewOnlyShareErrorMessageProperty, value); }
        }

        public string ViewOnlyShareErrorHighlightText
        {
            get { return (string)GetValue(ViewOnlyShareErrorHighlightTextProperty); }
            set { SetValue(ViewOnlyShareErrorHighlightTextProperty, value); }
        }

        private void BetterButton_Click(object sender, RoutedEventArgs e)
        {
            BrowseClick?.Invoke(this, e);
        }

        /// <summary>
        /// Scrolls the item list back into view after a message is dismissed.
        /// </summary>
        private void OnErrorMessageDismissed(object sender, EventArgs args)
        {
            SelectedItemsControl.BringIntoView();
        }

        /// <summary>
        /// All three message elements are checked regardless of which one raised the event, and
        /// their Visibility property is read rather than the event arguments.
        /// </summary>
        private void WarningBorder_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // If the warning border is visible, recreate the warning message for the current ShareActionType.
            if (ViewOnlyWarningBorder.Visibility == Visibility.Visible)
            {
                // Example: with ShareActionType set to Link, the highlight becomes
                // Share_LinkOptions and is inserted into the ViewOnly_NotSupported format string.
                ViewOnlyShareErrorHighlightText = ShareActionType == ShareActionType.Email ? AppResources.Share_MessageOptions : AppResources.Share_LinkOptions;
                ViewOnlyShareErrorMessage = string.Format(AppResources.ViewOnly_NotSupported, ViewOnlyShareErrorHighlightText);
            }  
            
            if (ViewOnlyWarningBorder.Visibility == Visibility.Visible ||
                ZoneViolationMessageControl.Visibility == Visibility.Visible ||
                EEViolationMessageControl.Visibility == Visibility.Visible)
            {                
                HideDragDrop?.Invoke(this, EventArgs.Empty);
                SelectedItemsControl.BringIntoView();
            }
        }

        private void EditMessageOptionsLink_OnHighlightTextClick(object sender, RoutedEventArgs e)
        {
            // Lets the host open message options when the highlighted text in the warning is
            // clicked.
            ShowMessageOptions?.Invoke(this, e);
        }
    }
}
