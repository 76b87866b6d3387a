/*
 * Carries whether link-to-latest is in effect for a share.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    public class EffectiveLinkToLatestEventArgs : EventArgs
    {
        public bool EffectiveLinkToLatest { get; set; }
    }
}
