// Stand-in for the product's local-only file matcher: MeldaRix.Client.Windows.Cbfs.LocalOnly.
namespace MeldaRix.Client.Windows.Cbfs.LocalOnly
{
    public interface ILocalOnlyFileMatcher
    {
    }

    public class LocalOnlyFileMatcher : ILocalOnlyFileMatcher
    {
    }
}
