/*
 * Carries the share expiration option the user picked, for a share event.
 */
using System;
using MeldaRix.Client.Core.Models;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    public class SelectedExpirationOptionEventArgs : EventArgs
    {
        public ShareExpiration SelectedExpirationOption { get; set; }
    }
}
