// Stand-in for namespaces (and the constants class) of the product's client libraries that the app imports without using any of their members.
namespace MeldaRix.Win
{
}

namespace MeldaRix.MvvmLight.Command
{
}

namespace MeldaRix.MvvmLight.Messaging
{
}

namespace MeldaRix.Client
{
    /// <summary>
    /// The client's constants; the app imports them statically without using one.
    /// </summary>
    public static class Constants
    {
    }
}

namespace MeldaRix.Client.Extensions
{
}

namespace MeldaRix.Client.Framework
{
}

namespace MeldaRix.Client.Messages
{
}

namespace MeldaRix.Client.Resources
{
}

namespace MeldaRix.Client.Standard.Services.Cfwin.Settings
{
}

namespace MeldaRix.Client.Survey.Services
{
}

namespace MeldaRix.Client.Sync.Win.Cbfs
{
}

namespace MeldaRix.Client.Sync.Win.FeatureFlags
{
}

namespace MeldaRix.Client.Windows.Com
{
}

namespace MeldaRix.Client.Windows.Helpers.Explorer.WindowsShellApi
{
}

namespace MeldaRix.Client.Windows.Ipc
{
}

namespace MeldaRix.Client.Windows.ModelUtils.CbfsOverride
{
}

namespace MeldaRix.Client.Windows.Models.Helpers
{
}

namespace MeldaRix.Client.Windows.Override
{
}

namespace MeldaRix.Client.Windows.Services.Analytics
{
}
