// Stand-in for the MeldaRix API client library: the errors an API call fails with (MeldaRix.Api.Client.Exceptions).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Api.Client.Exceptions
{
    public class ODataExceptionMessage
    {
        public string Message { get; set; }
    }

    public class ODataException : Exception
    {
        public ODataException(HttpStatusCode code, string message, SafeEnum<ExceptionReason> reason = default(SafeEnum<ExceptionReason>))
            : base(message)
        {
            this.Code = code;
            this.ExceptionReason = reason;
            this.ODataExceptionMessage = new ODataExceptionMessage { Message = message };
        }

        public HttpStatusCode Code { get; }
        public int ErrorCode => (int)Code;
        public SafeEnum<ExceptionReason> ExceptionReason { get; }
        public ODataExceptionMessage ODataExceptionMessage { get; }
    }

    /// <summary>
    /// A request refused for its credentials (401).
    /// </summary>
    public class WebAuthenticationException : Exception
    {
        public WebAuthenticationException(string message, IEnumerable<AuthenticationHeaderValue> wwwAuthenticate, Exception innerException)
            : base(message, innerException)
        {
        }

        public Uri RequestUri { get; set; }
    }

    public static class AuthHeaderParser
    {
        /// <summary>
        /// The challenges of a WWW-Authenticate header, e.g. 'Bearer realm="a", Basic realm="b"'
        /// gives Bearer with 'realm="a"' and Basic with 'realm="b"'.
        /// </summary>
        public static IEnumerable<AuthenticationHeaderValue> ParseWwwAuthenticate(string header)
        {
            using (var response = new HttpResponseMessage())
            {
                response.Headers.TryAddWithoutValidation("WWW-Authenticate", header);
                return response.Headers.WwwAuthenticate.ToList();
            }
        }
    }
}
