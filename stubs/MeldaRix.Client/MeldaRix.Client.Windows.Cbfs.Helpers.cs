// Stand-in for the product's drive engine (MeldaRix.Client.Windows.Cbfs.Helpers): the tools-installation registry contract, here so the client libraries can implement it.
namespace MeldaRix.Client.Windows.Cbfs.Helpers
{
    public interface ISfToolsInstallationRegistryWrapper
    {
        bool IsDriveMapperInstalled();

        bool IsSyncInstalled();
    }
}
