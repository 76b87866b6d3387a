namespace MeldaRix.Client.Windows.Ui.Controls.Automation.Unified
{
    using System.Linq;
    using System.Windows.Automation;
    using System.Windows.Automation.Peers;
    using System.Windows.Automation.Provider;
    using MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl;

    /// <summary>
    /// Provides Automation Support for the BetterToggleSwitchLabelRight Control
    /// </summary>
    public class BetterToggleSwitchLabelRightAutomationPeer : UIElementAutomationPeer, IToggleProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BetterToggleSwitchLabelRightAutomationPeer"/> class.
        /// </summary>
        /// <param name="owner">The <see cref="BetterToggleSwitchLableRight"/> this peer is created for.</param>
        public BetterToggleSwitchLabelRightAutomationPeer(BetterToggleSwitchLableRight owner)
            : base(owner)
        {
        }

        /// <summary>
        /// Gets the control pattern supported by the <see cref="BetterToggleSwitchLabelRightAutomationPeer"/>.
        /// </summary>
        /// <param name="patternInterface">The interface to return</param>
        /// <returns>The control pattern supported by the Automation Peer (if known), or null.</returns>
        public override object GetPattern(PatternInterface patternInterface)
        {
            // Only Toggle is answered here, and every other pattern comes from the base peer.
            if (patternInterface == PatternInterface.Toggle)
            {
                return this;
            }

            return base.GetPattern(patternInterface);
        }

        /// <summary>
        /// Gets the name of the <see cref="BetterToggleSwitchLabelRightAutomationPeer"/> class.
        /// </summary>
        /// <returns>A string containing the name of the class returned by the Automation Peer.</returns>
        protected override string GetClassNameCore()
        {
            // The class name keeps the owner type's spelling, BetterToggleSwitchLableRight, and
            // clients matching on class name see exactly this string.
            return "BetterToggleSwitchLableRight";
        }

        /// <summary>
        /// Gets the control behavior (such as a button, check box, or list box) that is associated with the AutomationPeer.
        /// </summary>
        /// <returns>A value from the Automation control types enumeration, specifying the control behavior.</returns>
        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            // Reported as Custom, so clients find the switch behaviour through the Toggle pattern
            // rather than through the control type.
            return AutomationControlType.Custom;
        }

        /// <summary>
        /// Gets a value that indicates whether the element that is being automated represents UI content that should be exposed independently to the user at the content element level.
        /// </summary>
        /// <returns>True if the element is a content element.</returns>
        protected override bool IsContentElementCore()
        {
            return true;
        }

        /// <summary>
        /// Gets a value that indicates whether the element that is being automated represents a control.
        /// </summary>
        /// <returns>True if the element is a control.  False otherwise.</returns>
        protected override bool IsControlElementCore()
        {
            return true;
        }

        /// <summary>
        /// Gets the automation Id of the <see cref="BetterToggleSwitchLabelRightAutomationPeer"/>.
        /// </summary>
        /// <returns>The name of the owner control.</returns>
        protected override string GetAutomationIdCore()
        {
            // Renaming the control in XAML changes this automation id.
            return ((BetterToggleSwitchLableRight)this.Owner).Name;
        }

        /// <summary>
        /// Gets the text label of the <see cref="BetterToggleSwitchLabelRightAutomationPeer"/>.
        /// </summary>
        /// <returns>The label of the <see cref="BetterToggleSwitchLabelRightAutomationPeer"/>.</returns>
        protected override string GetNameCore()
        {
            // The name comes from PromptTextBlock, so changing the prompt text changes what screen
            // readers announce.
            return ((BetterToggleSwitchLableRight)this.Owner).PromptTextBlock.Text;
        }

        /// <summary>
        /// Gets an indication of whether the toggle is on or off.
        /// </summary>
        /// <returns>The Current state (On or Off)</returns>
        ToggleState IToggleProvider.ToggleState
        {
            // IsChecked is read as a plain bool, so only On and Off are ever reported.
            get { return ((BetterToggleSwitchLableRight)this.Owner).InternalSlider.IsChecked ? ToggleState.On : ToggleState.Off; }
        }

        /// <summary>
        /// Toggles the internal slider of the owner control.
        /// </summary>
        void IToggleProvider.Toggle()
        {
            var slider = ((BetterToggleSwitchLableRight)this.Owner).InternalSlider;
            // Writes the same IsChecked the state getter reads, so a toggle shows up on the next
            // ToggleState query.
            slider.IsChecked = !slider.IsChecked;
        }
    }
}
