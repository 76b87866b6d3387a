// Stand-in for the product's drive engine: MeldaRix.Client.Windows.Cbfs.AppLifecycle.
using System;

namespace MeldaRix.Client.Windows.Cbfs.AppLifecycle
{
    /// <summary>
    /// Tells the engine what the application goes through.
    /// </summary>
    public interface IAppEventNotifier
    {
        event EventHandler ApplicationActivated;

        event EventHandler ApplicationDeactivated;

        event EventHandler ApplicationClosing;

        event EventHandler ApplicationLaunching;
    }
}
