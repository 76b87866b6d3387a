using System;

namespace MeldaRix.Client.Windows.Ui.Enums
{
    /// <summary>
    /// Defines the specific overlay icon state.
    /// Must maintain parity with the C++ MeldaRix.Client.Ext.ContextMenu.MeldarixOverlay project.
    /// </summary>
    [Flags()]
    public enum SFIconState
    {
        /// <summary>
        /// Flags combine, e.g. DriveNotMounted | UserNotLoggedIn = 5; ErrorFree (0) means none are
        /// set.
        /// </summary>
        ErrorFree = 0,
        DriveNotMounted = 1 << 0,
        NetworkUnavailable = 1 << 1,
        UserNotLoggedIn = 1 << 2,
        RecoverableErrors = 1 << 3,
        UnrecoverableErrors = 1 << 4
    }
}
