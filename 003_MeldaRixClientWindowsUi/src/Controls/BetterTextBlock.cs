/*
 * A TextBlock with a HighlightText dependency property and two bubbling routed events. Changing
 * HighlightText switches the block between a hand cursor with an underline and plain text.
 * Releasing the left mouse button always raises Click, and also raises HighlightTextClick when
 * HighlightText is non-empty. UI Automation gets its own peer type for the control.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using MeldaRix.Client.Windows.Ui.Controls.Automation;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// A TextBlock that can be clicked. When HighlightText is set, the highlighted part is shown
    /// underlined and a click on the block also raises HighlightTextClick.
    /// </summary>
    public class BetterTextBlock : TextBlock
    {
        public static readonly DependencyProperty HighlightTextProperty =
            DependencyProperty.Register(nameof(HighlightText), typeof(string), typeof(BetterTextBlock),
                new PropertyMetadata(null, HighlightText_Changed));

        /// <summary>
        /// Bubbling, so a parent element can handle clicks from any BetterTextBlock inside it.
        /// </summary>
        public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(
            nameof(Click), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BetterTextBlock));

        public static readonly RoutedEvent HighlightTextClickEvent = EventManager.RegisterRoutedEvent(
            nameof(HighlightTextClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BetterTextBlock));

        public string HighlightText
        {
            get { return (string)GetValue(HighlightTextProperty); }
            set { SetValue(HighlightTextProperty, value); }
        }

        public event RoutedEventHandler Click
        {
            add { AddHandler(ClickEvent, value); }
            remove { RemoveHandler(ClickEvent, value); }
        }

        public event RoutedEventHandler HighlightTextClick
        {
            add { AddHandler(HighlightTextClickEvent, value); }
            remove { RemoveHandler(HighlightTextClickEvent, value); }
        }

        private static void HighlightText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var textBlock = (BetterTextBlock)d;
            // A highlight shows the block as a link; without one it reads as plain text.
            textBlock.Cursor = string.IsNullOrEmpty((string)e.NewValue) ? null : Cursors.Hand;
            // TextDecorations set on the TextBlock applies to its whole text; null removes the
            // underline again.
            textBlock.TextDecorations = string.IsNullOrEmpty((string)e.NewValue) ? null : System.Windows.TextDecorations.Underline;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Base handling runs first, then Click, then HighlightTextClick, so Click handlers
            // always run before HighlightTextClick handlers.
            base.OnMouseLeftButtonUp(e);

            RaiseEvent(new RoutedEventArgs(ClickEvent, this));

            // Reads the current value, so a click on a block whose highlight has been cleared
            // raises only Click.
            if (!string.IsNullOrEmpty(HighlightText))
            {
                RaiseEvent(new RoutedEventArgs(HighlightTextClickEvent, this));
            }
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            // UI Automation receives a BetterTextBlockAutomationPeer for this control instead of
            // the TextBlock default.
            return new BetterTextBlockAutomationPeer(this);
        }
    }
}
