using System;

namespace MeldaRix.Client.Windows.Ui.Exceptions
{
    /// <summary>
    /// The lock file of a roaming settings file could not be created.
    /// </summary>
    [Serializable]
    public class RoamingFileLockException : Exception
    {
        public RoamingFileLockException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
