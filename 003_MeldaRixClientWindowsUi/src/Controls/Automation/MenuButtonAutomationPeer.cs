/*
 * Exposes a MenuButton to UI Automation as a button that supports the Invoke pattern through the
 * peer itself. The automation id comes from the button's Name and the accessible name from its
 * Label. Invoking hands the button's CommandParameter to its Command, the same pair a click uses.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.Automation
{
    using System.Windows.Automation;
    using System.Windows.Automation.Peers;
    using System.Windows.Automation.Provider;

    public class MenuButtonAutomationPeer : UIElementAutomationPeer, IInvokeProvider
    {
        public MenuButtonAutomationPeer(MenuButton owner)
            : base(owner)
        {
        }

        public override object GetPattern(PatternInterface patternInterface)
        {
            // Only Invoke is answered by this peer; every other pattern request falls through to
            // the base peer.
            switch (patternInterface)
            {
                case PatternInterface.Invoke:
                    return this;
                default:
                    return base.GetPattern(patternInterface);
            }
        }

        protected override string GetClassNameCore()
        {
            return "MenuButton";
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            return AutomationControlType.Button;
        }

        protected override bool IsContentElementCore()
        {
            return true;
        }

        protected override bool IsControlElementCore()
        {
            return true;
        }

        protected override string GetAutomationIdCore()
        {
            return ((MenuButton)this.Owner).Name;
        }

        protected override string GetNameCore()
        {
            // Label doubles as the accessible name, so automation clients identify the entry by
            // the same text the menu shows.
            return ((MenuButton)this.Owner).Label;
        }

        void IInvokeProvider.Invoke()
        {
            // Runs the command the menu entry runs when clicked.
            var menuButton = (MenuButton)this.Owner;
            menuButton.Command.Execute(menuButton.CommandParameter);
        }
    }
}
