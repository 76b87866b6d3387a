/*
 * Opens or creates named SecureEventWaitHandle instances; Create takes an EventResetMode and an
 * openExisting flag that defaults to true.
 */
using System.Threading;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public interface ISecureEventWaitHandleManager
    {
        SecureEventWaitHandle Open(string name);

        SecureEventWaitHandle Create(EventResetMode mode, string name, bool openExisting = true);
    }
}
