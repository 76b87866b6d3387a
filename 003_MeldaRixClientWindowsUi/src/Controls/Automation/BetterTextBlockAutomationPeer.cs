/*
 * Exposes a BetterTextBlock to UI Automation as a text element. Its automation id comes from the
 * control's Name and its accessible name from its Text. It appears in both the content and control
 * views.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.Automation
{
    using System.Windows.Automation.Peers;

    public class BetterTextBlockAutomationPeer : UIElementAutomationPeer
    {
        public BetterTextBlockAutomationPeer(BetterTextBlock owner)
            : base(owner)
        {
        }

        public override object GetPattern(PatternInterface patternInterface)
        {
            // The Text pattern is withheld, so clients read the content only through the Name
            // property. Every other pattern is left to the base peer.
            if (patternInterface == PatternInterface.Text)
                return null;
            return base.GetPattern(patternInterface);
        }

        protected override string GetClassNameCore()
        {
            return "BetterTextBlock";
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            return AutomationControlType.Text;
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
            return ((BetterTextBlock)this.Owner).Name;
        }

        protected override string GetNameCore()
        {
            return ((BetterTextBlock)this.Owner).Text;
        }
    }
}
