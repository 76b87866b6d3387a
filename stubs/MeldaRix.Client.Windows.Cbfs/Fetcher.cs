// Stand-in for the product's drive engine: MeldaRix.Client.Windows.Cbfs.Fetcher.
namespace MeldaRix.Client.Windows.Cbfs.Fetcher
{
    public interface IAllSharedInfoFetcher
    {
    }

    public class AllSharedInfoFetcher : IAllSharedInfoFetcher
    {
    }

    public interface IFolderFetcher
    {
    }

    public class FolderFetcher : IFolderFetcher
    {
    }
}
