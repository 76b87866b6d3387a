// Stand-in for the product's client core library: the client's own models (MeldaRix.Client.Core.AppModel).
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Core.AppModel
{
    /// <summary>
    /// The file record the client reads in place of the API's File.
    /// </summary>
    public class AppFile : File
    {
    }
}
