using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Models.Compatibility;
using System;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// Used during the MSI execution to verify if the current system framework is compatible with the current application
    /// </summary>
    internal static class FrameworkCompatibilityHelper
    {
        /// <summary>
        /// Tests if the system is compatible to run this application
        /// </summary>
        public static bool IsCompatible(ILogger logger)
        {
            try
            {
                // The probe uses a value tuple type. Any exception it throws counts as
                // incompatible, and false is returned instead of propagating.
                var isValueTupleType = FrameworkCompatibility.IsValueTupleType<(int, string)>();
                logger?.Debug($"Framework is compatible? {isValueTupleType}");
                return isValueTupleType;
            }
            catch (Exception ex)
            {
                logger?.Error(ex, "Framework compatibility test failed");
                return false;
            }
        }
    }
}
