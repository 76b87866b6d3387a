/*
 * Relays Windows console control events (Ctrl+C, Ctrl+Break, console close, logoff, shutdown) to
 * one SessionEventHandler as SessionEvents values. SetHandler registers or removes a native
 * callback built from ConsoleCtrlCheck through SetConsoleCtrlHandler. ConsoleCtrlCheck maps each
 * control type to AppTerminate, Logoff or Shutdown and traces it. The handler field is the state
 * the two methods share: SetHandler writes it and the callback reads it.
 */
using System.Windows.Forms;
using MeldaRix.Client.Windows.Cbfs.Interop;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Api.Client.Logging;
using System.Runtime.InteropServices;

namespace MeldaRix.Client.Windows.Ui.Interop
{
    internal class SessionListener
    {
        private SessionEventHandler handler;
        private readonly ILogger logger;
        private readonly string LogTag = $"[{nameof(SessionListener)}]";
        /// <summary>
        /// Kept in a field so the delegate stays reachable while native code holds the function
        /// pointer made from it; if the delegate were collected, the next console event would call
        /// into freed code.
        /// </summary>
        private Kernel32.HandlerRoutine handlerRoutine;
        
        public SessionListener(ILogger logger)
        {
            this.logger = logger;
        }
        
        public bool SetHandler(SessionEventHandler handler)
        {
            // Created once and reused, so a later SetHandler(null) removes the same pointer that
            // was registered.
            if (handlerRoutine == null)
            {
                handlerRoutine = new Kernel32.HandlerRoutine(this.ConsoleCtrlCheck);
            }

            if (handler != null)
            {
                this.handler = handler;
                return Kernel32.SetConsoleCtrlHandler(Marshal.GetFunctionPointerForDelegate(handlerRoutine), true);
            }
            
            this.handler = null;
            return Kernel32.SetConsoleCtrlHandler(Marshal.GetFunctionPointerForDelegate(handlerRoutine), false);
        }
        
        private bool ConsoleCtrlCheck(Kernel32.CtrlTypes ctrlType)
        {
            switch (ctrlType)
            {
                case Kernel32.CtrlTypes.CTRL_C_EVENT:
                    logger.Trace($"{LogTag} ConsoleCtrlCheck: CTRL+C received!");
                    handler.Invoke(SessionEvents.AppTerminate);
                    break;
                case Kernel32.CtrlTypes.CTRL_BREAK_EVENT:
                    logger.Trace($"{LogTag} ConsoleCtrlCheck: CTRL+BREAK received!");
                    handler.Invoke(SessionEvents.AppTerminate);
                    break;
                case Kernel32.CtrlTypes.CTRL_CLOSE_EVENT:
                    logger.Trace($"{LogTag} ConsoleCtrlCheck: Program being closed!");
                    handler.Invoke(SessionEvents.AppTerminate);
                    break;
                case Kernel32.CtrlTypes.CTRL_LOGOFF_EVENT:
                    logger.Trace($"{LogTag} ConsoleCtrlCheck: User is logging off!");
                    handler.Invoke(SessionEvents.Logoff);
                    break;
                case Kernel32.CtrlTypes.CTRL_SHUTDOWN_EVENT:
                    logger.Trace($"{LogTag} ConsoleCtrlCheck: User is shutting down!");
                    handler.Invoke(SessionEvents.Shutdown);
                    break;
            }
            // Returning false lets the next registered handler, and finally the system default,
            // process the event as well.
            return false;
        }
    }
}
