/*
 * Exception for path resolution failures, with the standard message, inner-exception and
 * serialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace MeldaRix.Client.Windows.Ui.Exceptions
{
    [Serializable]
    public class PathResolutionException : Exception
    {
        public PathResolutionException(string message) : base(message)
        {
        }

        public PathResolutionException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data.
        /// </summary>
        protected PathResolutionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
