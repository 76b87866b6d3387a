// Stand-in for the product's drive engine: MeldaRix.Client.Windows.Cbfs.Enums.
using System;

namespace MeldaRix.Client.Windows.Cbfs.Enums
{
    [Flags]
    public enum AppState
    {
        UserAuthenticated = 1,
        NetworkAvailable = 2,
        DriveMounted = 4,
        HasPendingActions = 8
    }

    public enum FileSystemUnloadMode
    {
        PreserveDiskCache
    }
}
