/*
 * Probes at run time whether FrameworkCompatibility.IsValueTupleType accepts an (int, string)
 * tuple. Any exception counts as incompatible and is logged rather than thrown; logger may be
 * null.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Models.Compatibility;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    internal static class FrameworkCompatibilityHelper
    {
        public static bool IsCompatible(ILogger logger)
        {
            try
            {
                var isCompatible = FrameworkCompatibility.IsValueTupleType<(int, string)>();
                logger?.Debug($"Framework is compatible? {isCompatible}");
                return isCompatible;
            }
            catch (System.Exception e)
            {
                logger?.Error(e, "Framework compatibility test failed");
                return false;
            }
        }
    }
}
