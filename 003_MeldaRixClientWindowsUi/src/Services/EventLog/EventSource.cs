using System;
using System.ComponentModel;

namespace MeldaRix.Client.Windows.Ui.Services.EventLog
{
    /// <summary>
    /// Event-log providers to filter on; each Description is the provider name as Windows writes
    /// it.
    /// </summary>
    [Flags]
    public enum EventSource
    {
        [Description("Application Error")]
        ApplicationError = 1,
        [Description(".NET Runtime")]
        DotNetRuntime = 2
    }
}
