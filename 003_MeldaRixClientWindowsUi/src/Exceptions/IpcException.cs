using System;
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.Exceptions
{
    /// <summary>
    /// A call into the native IPC library failed; the message carries the result code it gave.
    /// </summary>
    public class IpcException : Exception
    {
        public IpcException(SfResult result, string message) : base($"{message}. Result = {result}")
        {
        }
    }
}
