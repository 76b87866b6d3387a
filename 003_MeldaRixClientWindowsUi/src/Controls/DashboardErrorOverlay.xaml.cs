/*
 * Declares a UserControl whose content is supplied entirely through dependency properties: four
 * strings (title, message, command label, highlight), two ICommand values and two booleans that
 * default to true. Every value lives in WPF's property system, and the class holds no other state
 * and runs no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class DashboardErrorOverlay : UserControl
    {
        /// <summary>
        /// The constructor is empty and calls no InitializeComponent, so the control builds no
        /// content of its own here.
        /// </summary>
        public DashboardErrorOverlay()
        {
        }

        /// <summary>
        /// The name passed to Register must match the wrapper's name, because XAML bindings address
        /// the property by that string; the default is null.
        /// </summary>
        public static readonly DependencyProperty TitleTextProperty =
            DependencyProperty.Register("TitleText", typeof(string), typeof(DashboardErrorOverlay), new PropertyMetadata(null));

        public string TitleText
        {
            // WPF bindings and styles write the value through SetValue directly and bypass this
            // wrapper, so logic added to the getter or setter would not run for bound values.
            get { return (string)GetValue(TitleTextProperty); }
            set { SetValue(TitleTextProperty, value); }
        }

        // Using a DependencyProperty as the backing store for MessageText.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty MessageTextProperty =
            DependencyProperty.Register("MessageText", typeof(string), typeof(DashboardErrorOverlay), new PropertyMetadata(null));

        public string MessageText
        {
            get { return (string)GetValue(MessageTextProperty); }
            set { SetValue(MessageTextProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Command.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(DashboardErrorOverlay), new PropertyMetadata(null));

        /// <summary>
        /// Command holds the action and CommandText holds its label as separate values; both
        /// default to null and may be set independently.
        /// </summary>
        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        // Using a DependencyProperty as the backing store for CommandText.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty CommandTextProperty =
            DependencyProperty.Register("CommandText", typeof(string), typeof(DashboardErrorOverlay), new PropertyMetadata(null));

        public string CommandText
        {
            get { return (string)GetValue(CommandTextProperty); }
            set { SetValue(CommandTextProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ShowActionButton.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ShowActionButtonProperty =
            DependencyProperty.Register("ShowActionButton", typeof(bool), typeof(DashboardErrorOverlay), new PropertyMetadata(true));

        /// <summary>
        /// Defaults to true, unlike the string and command properties, which start as null; a
        /// caller that never sets it reads true.
        /// </summary>
        public bool ShowActionButton
        {
            get { return (bool)GetValue(ShowActionButtonProperty); }
            set { SetValue(ShowActionButtonProperty, value); }
        }

        /// <summary>
        /// HighlightText and HighlightTextCommand form a second text-and-command pair, kept
        /// separate from Command and CommandText.
        /// </summary>
        public static readonly DependencyProperty HighlightTextProperty =
            DependencyProperty.Register("HighlightText", typeof(string), typeof(DashboardErrorOverlay), new PropertyMetadata(null));

        public string HighlightText
        {
            get { return (string)GetValue(HighlightTextProperty); }
            set { SetValue(HighlightTextProperty, value); }
        }

        public static readonly DependencyProperty HighlightTextCommandProperty =
            DependencyProperty.Register("HighlightTextCommand", typeof(ICommand), typeof(DashboardErrorOverlay), new PropertyMetadata(null));

        public ICommand HighlightTextCommand
        {
            get { return (ICommand)GetValue(HighlightTextCommandProperty); }
            set { SetValue(HighlightTextCommandProperty, value); }
        }

        public static readonly DependencyProperty HasHyperlinkProperty =
            DependencyProperty.Register("HasHyperlink", typeof(bool), typeof(DashboardErrorOverlay), new PropertyMetadata(true));

        public bool HasHyperlink
        {
            // The cast to bool never meets null, because the registered type is bool and the
            // default is true.
            get { return (bool)GetValue(HasHyperlinkProperty); }
            set { SetValue(HasHyperlinkProperty, value); }
        }
    }
}
