using System;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Windows.Ui.Services.Share;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// Event args used for when the Overlay should close and update the underlying options
    /// </summary>
    public class ShareOptionsUpdateEventArgs : EventArgs
    {
        /// <summary>
        /// True only when UpdatedOptions is non-null, meaning the user saved.
        /// </summary>
        public bool OptionsUpdated { get; set; }
        public ShareOptions UpdatedOptions { get; set; }
    }
}
