// Stand-in for the product's client core library: exceptions shown to the user (MeldaRix.Client.Core.Exceptions).
using System;

namespace MeldaRix.Client.Core.Exceptions
{
    /// <summary>
    /// An exception whose message may be shown to the user as it is.
    /// </summary>
    public class UserDisplayableException : Exception
    {
        public UserDisplayableException(string message)
            : base(message)
        {
        }

        public UserDisplayableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The failure of a named step; the cause is the inner exception.
    /// </summary>
    public class ActionExecuteException : UserDisplayableException
    {
        public ActionExecuteException(string breadcrumb, Exception innerException)
            : base($"{breadcrumb} failed: {innerException?.Message}", innerException)
        {
        }
    }
}
