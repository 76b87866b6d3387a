/*
 * Delegate type for callbacks that receive a SessionEvents value, such as Logoff.
 */
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.Interop
{
    public delegate void SessionEventHandler(SessionEvents evt);
}
