using System;
using MeldaRix.Client.Windows.Ui.Services.Share;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    /// <summary>
    /// Whether the share options changed, and the resulting options.
    /// </summary>
    public class ShareOptionsUpdateEventArgs : EventArgs
    {
        public bool OptionsUpdated { get; set; }

        public ShareOptions UpdatedOptions { get; set; }
    }
}
