using System.Windows.Automation.Peers;
using System.Windows.Controls;
using MeldaRix.Client.Windows.Ui.Controls.Automation.Unified;

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl
{
    /// <summary>
    /// The toggle switch with its slider on the left and the prompt on the right.
    /// </summary>
    public class BetterToggleSwitchLableRight : BetterToggleSwitch
    {
        public BetterToggleSwitchLableRight()
        {
            DockPanel.SetDock(InternalSlider, Dock.Left);
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new BetterToggleSwitchLabelRightAutomationPeer(this);
        }
    }
}
