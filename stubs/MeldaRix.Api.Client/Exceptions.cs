// Stand-in for the MeldaRix API client library: the error an API call fails with.
using System;
using System.Net;

namespace MeldaRix.Api.Client.Exceptions
{
    public class ODataException : Exception
    {
        public ODataException(HttpStatusCode code, string message)
            : base(message)
        {
            this.Code = code;
        }

        public HttpStatusCode Code { get; }
    }
}
