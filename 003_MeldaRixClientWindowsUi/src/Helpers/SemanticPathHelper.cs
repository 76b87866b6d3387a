/*
 * Converts a forward-slash path into an InternalPath rooted at the platform separator, for example
 * "a/b" to "\a\b" on Windows.
 */
using System.IO;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public static class SemanticPathHelper
    {
        public static InternalPath GetInternalPath(string semanticPath)
        {
            return new InternalPath($"{Path.DirectorySeparatorChar}{semanticPath.Replace('/', Path.DirectorySeparatorChar)}");
        }
    }
}
