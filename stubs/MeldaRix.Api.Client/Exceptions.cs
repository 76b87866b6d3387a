// Stand-in for the MeldaRix API client library: the errors an API call fails with (MeldaRix.Api.Client.Exceptions).
using System;
using System.Collections.Generic;
using System.Net;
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
    /// A request refused for its credentials (401), with the schemes the server asks for.
    /// </summary>
    public class WebAuthenticationException : Exception
    {
        public WebAuthenticationException(string message, IEnumerable<AuthenticationHeaderValue> wwwAuthenticate, Exception innerException)
            : base(message, innerException)
        {
            this.WWWAuthenticate = wwwAuthenticate;
        }

        public Uri RequestUri { get; set; }
        public IEnumerable<AuthenticationHeaderValue> WWWAuthenticate { get; }
    }

    public static class AuthHeaderParser
    {
        /// <summary>
        /// The challenges of a WWW-Authenticate header, e.g. 'Bearer realm="a", Basic realm="b"'
        /// gives Bearer with 'realm="a"' and Basic with 'realm="b"'.
        /// </summary>
        public static IEnumerable<AuthenticationHeaderValue> ParseWwwAuthenticate(string header)
        {
            var result = new List<AuthenticationHeaderValue>();
            if (string.IsNullOrWhiteSpace(header))
            {
                return result;
            }

            string scheme = null;
            var parameters = new List<string>();
            foreach (var part in SplitOutsideQuotes(header))
            {
                var token = part.Trim();
                var space = token.IndexOf(' ');
                var equals = token.IndexOf('=');
                if (equals < 0 || (space >= 0 && space < equals))
                {
                    // A new challenge: its scheme, then perhaps its first parameter.
                    Add(result, scheme, parameters);
                    scheme = space < 0 ? token : token.Substring(0, space);
                    parameters = new List<string>();
                    if (space >= 0)
                    {
                        parameters.Add(token.Substring(space + 1).Trim());
                    }
                }
                else if (token.Length > 0)
                {
                    parameters.Add(token);
                }
            }

            Add(result, scheme, parameters);
            return result;
        }

        private static void Add(List<AuthenticationHeaderValue> result, string scheme, List<string> parameters)
        {
            if (!string.IsNullOrEmpty(scheme))
            {
                result.Add(parameters.Count == 0 ? new AuthenticationHeaderValue(scheme) : new AuthenticationHeaderValue(scheme, string.Join(", ", parameters)));
            }
        }

        private static IEnumerable<string> SplitOutsideQuotes(string text)
        {
            var quoted = false;
            var start = 0;
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '"')
                {
                    quoted = !quoted;
                }
                else if (text[i] == ',' && !quoted)
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }

            yield return text.Substring(start);
        }
    }
}
