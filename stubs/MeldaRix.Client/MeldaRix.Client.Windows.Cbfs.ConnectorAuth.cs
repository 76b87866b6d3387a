// Stand-in for the product's drive engine (MeldaRix.Client.Windows.Cbfs.ConnectorAuth): what a connector sign-in is started for, here so the client libraries' messages can carry it.
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.ConnectorAuth
{
    public class ConnectorAuthParams
    {
        public ConnectorAuthParams(InternalPath connectorPath)
        {
            ConnectorPath = connectorPath;
        }

        public InternalPath ConnectorPath { get; }
    }
}
