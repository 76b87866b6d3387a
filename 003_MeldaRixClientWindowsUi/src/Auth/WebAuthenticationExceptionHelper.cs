/*
 * Turns a WebException carrying an HTTP 401 response into a WebAuthenticationException. The new
 * exception keeps the status code, the parsed WWW-Authenticate challenges, the response URI and
 * the original exception. Callers check CanConvertToWebAuthenticationException first, because the
 * conversion expects an HttpWebResponse to be present.
 */
using System.Collections.Generic;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Logging;
using System.Net;
using System.Net.Http.Headers;
using System.Linq;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    public static class WebAuthenticationExceptionHelper
    {
        private static ILogger logger = null;
        public static ILogger Logger
        {
            // Until a logger is set, each read resolves one from the service locator.
            get => logger ?? ServiceLocator.Current.GetInstance<ILogger>();
            set => logger = value;
        }

        private static readonly string LogTag = "[WebAuthenticationExceptionHelper]";

        public static WebAuthenticationException ConvertToWebAuthenticationException(WebException webException)
        {
            var webResponse = webException.Response as HttpWebResponse;
            // The challenges come from GetWwwAuthenticate; the original WebException becomes the
            // inner exception.
            var webAuthenticationException = new WebAuthenticationException(
                $"Authentication failed with status code: {(int)webResponse.StatusCode}",
                GetWwwAuthenticate(webResponse),
                webException)
            {
                RequestUri = webResponse.ResponseUri,
            };
            return webAuthenticationException;
        }

        public static bool CanConvertToWebAuthenticationException(WebException webException)
        {
            // With a null exception or no response, conversion is refused and a warning is logged.
            if (webException?.Response == null)
            {
                Logger.Warn(LogTag + " WebException.Response is null");
                return false;
            }

            var webResponse = webException.Response as HttpWebResponse;
            Logger.Info($"{LogTag} HttpWebResponse.StatusCode: {webResponse.StatusCode}");
            // Only status 401 qualifies; 403 and other codes return false.
            return (int)webResponse.StatusCode == 401;
        }

        /// <summary>
        /// Returns an empty list when headers are missing or none is named exactly
        /// "WWW-Authenticate"; otherwise the header value is parsed by AuthHeaderParser.
        /// </summary>
        private static IEnumerable<AuthenticationHeaderValue> GetWwwAuthenticate(HttpWebResponse httpWebResponse)
        {
            var result = new List<AuthenticationHeaderValue>();
            var headers = httpWebResponse.Headers;
            if (headers == null)
            {
                Logger.Warn(LogTag + " HttpWebResponse.Headers is null");
                return result;
            }

            Logger.Trace($"{LogTag} HttpWebResponse.Headers {headers}");

            // Key matching is an exact, case-sensitive string comparison.
            if (headers?.AllKeys?.Any(val => val == "WWW-Authenticate") != true)
            {
                return result;
            }

            return AuthHeaderParser.ParseWwwAuthenticate(headers.Get("WWW-Authenticate"));
        }
    }
}
