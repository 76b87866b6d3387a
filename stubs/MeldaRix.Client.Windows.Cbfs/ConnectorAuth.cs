// Stand-in for the product's connector support: MeldaRix.Client.Windows.Cbfs.ConnectorAuth.
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Cbfs.ConnectorAuth
{
    public static class ConnectorGroups
    {
        /// <summary>
        /// The connector kinds the app can sign in to; none is configured here.
        /// </summary>
        public static readonly IReadOnlyList<string> KnownConnectors = new string[0];
    }
}
