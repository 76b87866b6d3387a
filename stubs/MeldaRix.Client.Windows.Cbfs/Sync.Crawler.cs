// Stand-in for the product's sync crawl factory: MeldaRix.Client.Windows.Cbfs.Sync.Crawler.
namespace MeldaRix.Client.Windows.Cbfs.Sync.Crawler
{
    public interface ISyncCrawlFactory
    {
    }

    public class SyncCrawlFactory : ISyncCrawlFactory
    {
    }
}
