// Stand-in for the product's metadata prefetch crawler: MeldaRix.Client.Windows.Cbfs.Refresh.Crawler.
namespace MeldaRix.Client.Windows.Cbfs.Refresh.Crawler
{
    /// <summary>
    /// The crawler settings for an ordinary desktop and for a shared XenApp host.
    /// </summary>
    public class CrawlerConfig
    {
        public static CrawlerConfig Default { get; } = new CrawlerConfig();

        public static CrawlerConfig XenApp { get; } = new CrawlerConfig();
    }

    public class CrawlState
    {
    }

    public interface IFolderCrawlerFactory
    {
    }

    public class FolderCrawlerFactory : IFolderCrawlerFactory
    {
    }

    public interface IRefreshCrawler
    {
    }

    public class RefreshCrawlerDisabled : IRefreshCrawler
    {
    }

    public class RefreshPriorityCrawler : IRefreshCrawler
    {
    }
}
