// Stand-in for namespaces of the product's client core and services libraries that the app imports without using a member of them;
// a namespace is only seen from another assembly when a type is declared in it, hence one internal marker each.

namespace MeldaRix.Client.Core.Contracts
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldaRix.Client.Core.Directory
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldaRix.Client.Core.Model
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldaRix.Client.Core.Services.Monitoring
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldaRix.Client.Core.Utilities
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldaRix.Client.Core.Validators
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldaRix.Client.Services.Analytics
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldaRix.Client.Services.Diagnostics
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldaRix.Client.Services.Items
{
    internal static class NamespaceMarker
    {
    }
}

namespace MeldaRix.Client.Core.Constants
{
    /// <summary>
    /// The core library's constants; the app names the class in an alias without using one.
    /// </summary>
    public static class Constants
    {
    }
}
