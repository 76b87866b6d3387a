/*
 * Carries the recipient-login requirement and the chosen share access right for an access-level
 * warning update.
 */
using System;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    public class AccessLevelWarningUpdateEventArgs : EventArgs
    {
        public bool RequireRecipientLogin { get; set; }

        public ShareAccessRight ShareAccessRight { get; set; }
    }
}
