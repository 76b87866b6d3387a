/*
 * Gets named Windows events for the current user. Open only attaches to an existing event. Create
 * first tries to attach, then makes a new one whose access list grants full control to the current
 * user's account. Both wrap what they got, possibly null, in a SecureEventWaitHandle, so access
 * and platform failures are logged and show up as an unavailable handle rather than an exception.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// Opens and creates named events that only the current user may use.
    /// </summary>
    public class SecureEventWaitHandleManager : ISecureEventWaitHandleManager
    {
        private static readonly string LogTag = "[SecureEventWaitHandleManager]";
        private readonly ILogger logger;

        public SecureEventWaitHandleManager(ILogger logger)
        {
            this.logger = logger;
        }

        public SecureEventWaitHandle Open(string name)
        {
            return new SecureEventWaitHandle(TryOpen(name));
        }

        public SecureEventWaitHandle Create(EventResetMode mode, string name, bool openExisting = true)
        {
            // With openExisting false the open attempt is skipped and creation is always tried.
            var handle = openExisting ? TryOpen(name) : null;
            if (handle == null)
            {
                try
                {
                    var security = new EventWaitHandleSecurity();
                    security.AddAccessRule(new EventWaitHandleAccessRule(WindowsIdentity.GetCurrent().User, EventWaitHandleRights.FullControl, AccessControlType.Allow));
                    // The event starts non-signaled; if the name already exists, the existing
                    // event is opened and the access list passed here is not applied.
                    handle = new EventWaitHandle(false, mode, name, out _, security);
                }
                catch (Exception e) when (e is UnauthorizedAccessException || e is WaitHandleCannotBeOpenedException || e is PlatformNotSupportedException || e is NotSupportedException)
                {
                    logger.Error(e, $"{LogTag} Unable to create event {name}");
                }
            }

            return new SecureEventWaitHandle(handle);
        }

        private EventWaitHandle TryOpen(string name)
        {
            try
            {
                // Asks only for the rights to wait on the event and to set or reset it.
                return EventWaitHandle.TryOpenExisting(name, EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, out var handle) ? handle : null;
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is PlatformNotSupportedException || e is NotSupportedException)
            {
                logger.Error(e, $"{LogTag} Unable to open event {name}");
                return null;
            }
        }
    }
}
