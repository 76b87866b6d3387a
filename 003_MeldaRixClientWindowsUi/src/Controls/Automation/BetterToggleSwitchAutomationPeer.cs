/*
 * Exposes a BetterToggleSwitch to UI Automation as a custom control, and the peer itself
 * implements the Toggle pattern. The accessible name is read from the PromptTextBlock text. Both
 * the reported toggle state and the toggle action go through the IsChecked flag of the
 * InternalSlider, so that slider is the single place the switch state lives.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.Automation
{
    using System.Windows.Automation;
    using System.Windows.Automation.Peers;
    using System.Windows.Automation.Provider;

    public class BetterToggleSwitchAutomationPeer : UIElementAutomationPeer, IToggleProvider
    {
        public BetterToggleSwitchAutomationPeer(BetterToggleSwitch owner)
            : base(owner)
        {
        }

        public override object GetPattern(PatternInterface patternInterface)
        {
            // Returning the peer itself is what makes the IToggleProvider members below reachable
            // to automation clients.
            if (patternInterface == PatternInterface.Toggle)
                return this;
            return base.GetPattern(patternInterface);
        }

        protected override string GetClassNameCore()
        {
            return "BetterToggleSwitch";
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            return AutomationControlType.Custom;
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
            return ((BetterToggleSwitch)this.Owner).Name;
        }

        protected override string GetNameCore()
        {
            return ((BetterToggleSwitch)this.Owner).PromptTextBlock.Text;
        }

        ToggleState IToggleProvider.ToggleState
        {
            // IsChecked true maps to On and false to Off; no indeterminate state is ever reported.
            get { return ((BetterToggleSwitch)this.Owner).InternalSlider.IsChecked ? ToggleState.On : ToggleState.Off; }
        }

        void IToggleProvider.Toggle()
        {
            var slider = ((BetterToggleSwitch)this.Owner).InternalSlider;
            // Inverts IsChecked directly instead of simulating a click, so a second Toggle call
            // restores the original state.
            slider.IsChecked = !slider.IsChecked;
        }
    }
}
