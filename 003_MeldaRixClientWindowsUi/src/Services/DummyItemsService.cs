/*
 * Builds placeholder file entries named from resources, one for a dummy connector and one marking
 * a refresh in progress. IsDummyConnectorItemPath recognizes the connector placeholder by
 * comparing path.GetFileName() with a FileName built from the same resource string.
 */
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class DummyItemsService : IDummyItemsService
    {
        public FileSystemFile GetDummyConnectorFile()
        {
            // Name and FileName both hold the same resource value.
            return new FileSystemFile()
            {
                Name = new FileName(AppResources.DummyConnectorFileName),
                FileName = new FileName(AppResources.DummyConnectorFileName),
            };
        }

        public FileSystemFile GetRefreshInProgressFile()
        {
            return new FileSystemFile()
            {
                Name = new FileName(AppResources.DummyRefreshPlaceholderFileName),
                FileName = new FileName(AppResources.DummyRefreshPlaceholderFileName)
            };
        }

        public bool IsDummyConnectorItemPath(InternalPath path)
        {
            return path.GetFileName() == new FileName(AppResources.DummyConnectorFileName);
        }

    }
}
