// Stand-in for the product's uploader factories: MeldaRix.Client.Windows.Cbfs.Transfer.Uploaders.
namespace MeldaRix.Client.Windows.Cbfs.Transfer.Uploaders
{
    /// <summary>
    /// Picks how files go up: the default uploader, or straight to the storage where a feature
    /// flag turns that on.
    /// </summary>
    public interface ISfWinUploaderFactory
    {
    }

    public class SfWinDefaultUploaderFactory : ISfWinUploaderFactory
    {
    }

    public class UploaderFactory : ISfWinUploaderFactory
    {
    }
}
