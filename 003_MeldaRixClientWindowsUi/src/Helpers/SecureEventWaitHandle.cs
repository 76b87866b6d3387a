using System;
using System.Threading;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// A named event shared with other processes; unavailable when it could not be opened or
    /// created.
    /// </summary>
    public class SecureEventWaitHandle : IDisposable
    {
        private readonly EventWaitHandle handle;

        public SecureEventWaitHandle(EventWaitHandle handle)
        {
            this.handle = handle;
        }

        public bool IsAvailable => handle != null;

        public WaitHandle WaitHandle => handle;

        public bool Set()
        {
            return handle?.Set() ?? false;
        }

        public void Dispose()
        {
            handle?.Dispose();
        }
    }
}
