/*
 * Wraps every API call of the inherited client in the same steps: add request headers, turn
 * timeouts and HTTP 401 web errors into specific exceptions, and on an authentication failure from
 * this client's own server try one token refresh and one retry. Each ExecuteAsync overload adds
 * headers and hands a closure to ExecuteInternal, which runs it through ExecuteAndRethrowTimeout.
 * When recovery is not possible, ExecuteInternal sends a failed credential status through the
 * messenger and rethrows. Upload specification requests for the two cloud-native methods get one
 * more retry when the server reports a hard quota and the quota service says to skip the cloud
 * provider pre-check. Required client capabilities for "sf" and "proxyservice" are merged into the
 * configuration at construction and again on every configuration change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client.Requests.Executors;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Api.Client.Transfers.Uploaders;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.AppModel;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Auth;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota;
using Stream = System.IO.Stream;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    /// <summary>
    /// Shares its token refresher and current token wrapper with the rest of the application, so a
    /// refresh started here is also seen by other callers of that refresher.
    /// </summary>
    public class SFWindowsMeldaRixClient : InternalMeldaRixClient, ISfWindowsMeldaRixClient
    {
        private static readonly string LogTag = "[SFWindowsMeldaRixClient]";
        private readonly ITokenRefresher tokenRefresher;
        private readonly ICurrentTokenWrapper currentTokenWrapper;
        private readonly IApiCallHeaders headers;
        private readonly IMessenger messenger;
        private readonly IHardQuotaService hardQuotaService;
        private readonly IHardQuotaExceptionDecider hardQuotaExceptionDecider;
        /// <summary>
        /// Keys are provider names compared case-insensitively, so "SF" and "sf" select the same
        /// entry.
        /// </summary>
        private readonly IDictionary<string, IEnumerable<ClientCapability>> defaultClientCapabilities;
        private readonly IConnectionService connectionService;

        public SFWindowsMeldaRixClient(IMeldaRixClientConfigurationFactory configurationFactory,
            ITokenRefresher tokenRefresher,
            ICurrentTokenWrapper currentTokenWrapper,
            IApiCallHeaders headers,
            IMessenger messenger,
            DefaultClientCapabilities defaultClientCapabilities,
            IHardQuotaService hardQuotaService,
            IHardQuotaExceptionDecider hardQuotaExceptionDecider,
            IConnectionService connectionService,
            IRequestExecutor requestExecutor) : base("https://g.cloud-api.example/sf/v3", configurationFactory.GetConfiguration())
        {
            // ToDictionary throws if two entries share a provider name under case-insensitive
            // comparison.
            this.defaultClientCapabilities = defaultClientCapabilities.ToDictionary(
                c => c.Provider,
                c => c.Capabilities.AsEnumerable(),
                StringComparer.OrdinalIgnoreCase
            );

            // This call reads the dictionary built just above, so it must stay after that
            // assignment.
            AddRequiredClientCapabilities();
            this.currentTokenWrapper = currentTokenWrapper;
            this.tokenRefresher = tokenRefresher;
            // Starts the refresher's background early-refresh loop as part of building this
            // client.
            this.tokenRefresher.Start();

            this.headers = headers;
            this.messenger = messenger;
            this.hardQuotaService = hardQuotaService;
            this.hardQuotaExceptionDecider = hardQuotaExceptionDecider;
            this.connectionService = connectionService;
            RegisterRequestExecutor(requestExecutor);

            RegisterType<AppFile, File>();
            RegisterType<LocalUser, User>();
            RegisterType<LocalAccountUser, AccountUser>();
        }

        /// <summary>
        /// Setting a new configuration would drop the merged capabilities, so they are added again
        /// to the new one.
        /// </summary>
        public override void SetConfiguration(Configuration configuration)
        {
            base.SetConfiguration(configuration);

            AddRequiredClientCapabilities();
        }

        /// <summary>
        /// Headers are added once, before the call, so a retry inside ExecuteInternal sends the
        /// same headered query.
        /// </summary>
        public override Task ExecuteAsync(IQuery query, CancellationToken token = default(CancellationToken))
        {
            query = headers.AddHeaders(query);
            return ExecuteInternal(ct => base.ExecuteAsync(query, ct), token);
        }

        /// <summary>
        /// ExecuteInternal returns a plain Task, so the result is captured by the closure; after a
        /// successful retry it holds the second call's value.
        /// </summary>
        public async Task<Stream> ExecuteAsync(IQuery<Stream> stream, CancellationToken token = default(CancellationToken))
        {
            Stream result = null;
            stream = headers.AddHeaders(stream);
            await ExecuteInternal(async ct => result = await base.ExecuteAsync(stream, ct).ConfigureAwait(false), token).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Same capture pattern as the stream overload, for any typed query.
        /// </summary>
        public override async Task<T> ExecuteAsync<T>(IQuery<T> query, CancellationToken token = default(CancellationToken))
        {
            T result = null;
            query = headers.AddHeaders(query);
            await ExecuteInternal(async ct => result = await base.ExecuteAsync(query, ct).ConfigureAwait(false), token).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Chooses the send path by upload method. Only CloudNativeStandard and
        /// CloudNativeMultiPart get the hard-quota retry, and only when the config has an
        /// SfApiQuotaChecker. Every other method is sent as given.
        /// </summary>
        public async Task<UploadSpecification> GetUploadSpecification(UploadSpecificationRequest uploadSpecificationRequest, FileUploaderConfig config, CancellationToken cancellationToken)
        {
            if (IsCloudNativeStandardUpload(uploadSpecificationRequest))
            {
                try
                {
                    // Sends the request after passing it through CloseOutCloudStorageUpload. The
                    // catch filter below takes only hard-quota ODataExceptions, so other errors
                    // propagate unchanged.
                    return await ExecuteAsync(uploadSpecificationRequest.CloseOutCloudStorageUpload(), cancellationToken);
                }
                catch (ODataException ex) when (config.SfApiQuotaChecker != null && hardQuotaExceptionDecider.IsHardQuotaException(ex))
                {
                    // A null result is treated the same as SkipCloudProviderPreCheck being false.
                    var etl = await hardQuotaService.GetEtlAndUpdateCache();

                    if (etl?.SkipCloudProviderPreCheck == true)
                    {
                        Configuration.Logger.Warn(LogTag + ": response " + (int)ex.Code + " " + ex.Code + ": retrying CloudProvider checks");
                        // The request is rebuilt with each missing field filled from the uploader
                        // config. For example, a null ChunkSize with config.ChunkSize of 8 MB
                        // yields 8 MB. IgnoreQuotaInitialUpload is forced to false, and the quota,
                        // extension and file size values come from UploaderQuotaPatches.
                        var newRequest = new UploadSpecificationRequest(uploadSpecificationRequest.Target)
                        {
                            ChunkSize = uploadSpecificationRequest.ChunkSize.GetValueOrDefault(config.ChunkSize),
                            FileName = uploadSpecificationRequest.FileName ?? config.FileName,
                            Method = uploadSpecificationRequest.Method,
                            IgnoreQuotaMaximums = UploaderQuotaPatches.IgnoreFailQuotaMaximums(config),
                            IgnoreQuotaInitialUpload = false,
                            IgnoreExtensionFilters = UploaderQuotaPatches.IgnoreExtensionFilters(config),
                            CurrentFileSize = UploaderQuotaPatches.GetUpdatedFileSize(config),
                            Details = uploadSpecificationRequest.Details ?? config.Details
                        };
                        // The retry happens inside the catch block, so a second hard-quota failure
                        // is not caught here and reaches the caller.
                        return await ExecuteAsync(newRequest.CloseOutCloudStorageUpload(), cancellationToken);
                    }
                    else
                    {
                        Configuration.Logger.Warn(LogTag + ": server response " + (int)ex.Code + ": " + ex.Code);
                        // A bare throw keeps the original ODataException and its stack trace.
                        throw;
                    }
                }
            }

            if (IsCloudNativeMultiPartUpload(uploadSpecificationRequest))
            {
                try
                {
                    // Same flow as the standard branch, using the multipart conversion.
                    return await ExecuteAsync(uploadSpecificationRequest.CloseOutCloudStorageMultiPartUpload(), cancellationToken);
                }
                catch (ODataException ex) when (config.SfApiQuotaChecker != null && hardQuotaExceptionDecider.IsHardQuotaException(ex))
                {
                    var etl = await hardQuotaService.GetEtlAndUpdateCache();

                    if (etl?.SkipCloudProviderPreCheck == true)
                    {
                        Configuration.Logger.Warn(LogTag + ": response " + (int)ex.Code + " " + ex.Code + ": retrying CloudProvider checks");
                        // Built the same way as the standard-upload retry request.
                        var newRequest = new UploadSpecificationRequest(uploadSpecificationRequest.Target)
                        {
                            ChunkSize = uploadSpecificationRequest.ChunkSize.GetValueOrDefault(config.ChunkSize),
                            FileName = uploadSpecificationRequest.FileName ?? config.FileName,
                            Method = uploadSpecificationRequest.Method,
                            IgnoreQuotaMaximums = UploaderQuotaPatches.IgnoreFailQuotaMaximums(config),
                            IgnoreQuotaInitialUpload = false,
                            IgnoreExtensionFilters = UploaderQuotaPatches.IgnoreExtensionFilters(config),
                            CurrentFileSize = UploaderQuotaPatches.GetUpdatedFileSize(config),
                            Details = uploadSpecificationRequest.Details ?? config.Details
                        };
                        return await ExecuteAsync(newRequest.CloseOutCloudStorageMultiPartUpload(), cancellationToken);
                    }
                    else
                    {
                        Configuration.Logger.Warn(LogTag + ": server response " + (int)ex.Code + ": " + ex.Code);
                        throw;
                    }
                }
            }

            // No quota retry here; auth handling still applies through ExecuteAsync.
            return await ExecuteAsync(uploadSpecificationRequest, cancellationToken);
        }

        private bool IsCloudNativeStandardUpload(UploadSpecificationRequest request)
        {
            return request.Method == UploadMethod.CloudNativeStandard;
        }

        private bool IsCloudNativeMultiPartUpload(UploadSpecificationRequest request)
        {
            return request.Method == UploadMethod.CloudNativeMultiPart;
        }

        /// <summary>
        /// True only when both the HTTP code is 403 and the parsed reason is Forbidden.
        /// </summary>
        private bool IsForbidden(ODataException ex) =>
            ex.Code == HttpStatusCode.Forbidden
            && ex.ExceptionReason.Enum == ExceptionReason.Forbidden;

        /// <summary>
        /// Normalizes exceptions from a single attempt. A cancellation the caller did not request
        /// becomes a TimeoutException, a 401 WebException becomes a WebAuthenticationException, and
        /// anything else is logged and rethrown.
        /// </summary>
        private async Task ExecuteAndRethrowTimeout(Func<CancellationToken, Task> apiCall, CancellationToken ct)
        {
            var timer = Stopwatch.StartNew();

            try
            {
                await apiCall(ct).ConfigureAwait(false);
            }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)

            {
                // The message includes the elapsed time of this attempt only, measured from the
                // stopwatch above.
                throw new TimeoutException($"Api call timed out after {timer.Elapsed}", ex);
            }
            catch (WebAuthenticationException)
            {
                // Rethrown before the general handler, so it is neither logged nor converted a
                // second time.
                throw;
            }
            catch (Exception ex)
            {
                Configuration.Logger.Error($"{LogTag} Exception. Type: {ex.GetType()}, Message: {ex.Message}");
                // Any other exception is searched for a WebException through GetExceptionIfOfType;
                // only a 401 response is converted.
                var webException = ex.GetExceptionIfOfType<WebException>();
                if (webException != null && WebAuthenticationExceptionHelper.CanConvertToWebAuthenticationException(webException))
                {
                    throw WebAuthenticationExceptionHelper.ConvertToWebAuthenticationException(webException);
                }
                throw;
            }
        }

        /// <summary>
        /// Adds recovery on top of ExecuteAndRethrowTimeout: offline errors and non-authentication
        /// errors are rethrown as they are.
        /// </summary>
        private async Task ExecuteInternal(Func<CancellationToken, Task> apiCall, CancellationToken ct)
        {
            try
            {
                await ExecuteAndRethrowTimeout(apiCall, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Checked first, so no token refresh or logout happens while the connection
                // service reports being disconnected.
                if (IsOfflineError(ex))
                {
                    Configuration.Logger?.Info("Offline - skipping token checks");
                    throw;
                }

                if (IsMeldaRixAuthenticationFailure(ex))
                {
                    OAuthToken token;
                    bool hasToken = currentTokenWrapper.TryGet(out token);
                    // A 401 from this server goes straight to logout. Refresh is tried only for an
                    // invalid_grant OAuthErrorException while a current token exists.
                    bool forceReauthentication = ex is WebAuthenticationException;

                    if (!forceReauthentication && hasToken && await TryRecoverFromAuthFailure(token).ConfigureAwait(false))
                    {
                        Configuration.Logger?.Info("Recovered from auth failure: retrying");
                        // Exactly one retry; if it fails, its exception propagates with no further
                        // recovery attempt.
                        await ExecuteAndRethrowTimeout(apiCall, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        Configuration.Logger?.Info("Failed to recover from auth failure: logging out " + ex.Message);
                        // Notifies listeners before the rethrow, so the failure is reported even
                        // if the caller swallows the exception.
                        SendCredentialStatusMessage(ex);

                        throw;
                    }

                    // Returns after a successful retry so the rethrow at the end of the catch is
                    // not reached.
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// Counts as an authentication failure for this client only if it is a
        /// WebAuthenticationException from this client's server or an OAuth error whose code is
        /// invalid_grant.
        /// </summary>
        private bool IsMeldaRixAuthenticationFailure(Exception ex)
        {
            var webEx = ex as WebAuthenticationException;
            if (webEx != null)
            {
                // Compares scheme, host and port case-insensitively, so a 401 from any other host
                // is not treated as this client's failure.
                return Uri.Compare(webEx.RequestUri, BaseUri, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped,
                    StringComparison.OrdinalIgnoreCase).Equals(0);
            }

            var oauthEx = ex as OAuthErrorException;
            // The comparison is ordinal and case-sensitive, and it is false when Error is null.
            return oauthEx != null && string.Equals(oauthEx.Error?.Error, "invalid_grant");
        }

        private bool IsOfflineError(Exception ex)
        {
            // Both conditions are needed: a connection error while the service still reports a
            // connection goes on to the authentication checks.
            return ex.IsConnectionError() && !connectionService.IsConnected();
        }

        /// <summary>
        /// Any error from the refresh is swallowed, so callers can await it without a try block.
        /// </summary>
        private async Task BestEffortEarlyRefresh()
        {
            try
            {
                await tokenRefresher.RefreshIfExpired().ConfigureAwait(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// True whenever the refresher's task completes. That includes the case where the current
        /// token already differs from the failed one, so no refresh runs and a newer token is
        /// assumed to be in place.
        /// </summary>
        private async Task<bool> TryRecoverFromAuthFailure(OAuthToken failedToken)
        {
            try
            {
                await tokenRefresher.RefreshAfterAuthFailure(failedToken).ConfigureAwait(false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void SendCredentialStatusMessage(Exception ex)
        {
            // Built with an empty User and this client's base URI, with status Failed and the
            // causing exception.
            var msg = CoreUtils.CreateCredentialStatusMessage(this, new User(), BaseUri,
                CredentialStatus.Failed, ex);

            // Sent on the thread pool and not awaited, so slow message recipients do not delay the
            // rethrow in ExecuteInternal.
            Task.Run(() =>
            {
                messenger.Send(msg);
            }).Forget();
        }

        /// <summary>
        /// Ensures a configuration exists and that its capabilities include the defaults for "sf"
        /// and "proxyservice". Capabilities already set for other providers are kept.
        /// </summary>
        private void AddRequiredClientCapabilities()
        {
            // Client should always have configuration
            if (Configuration == null)
            {
                Configuration = Configuration.Default();
            }

            if (Configuration.ClientCapabilities == null)
            {
                // With no capabilities set, the configuration takes the defaults dictionary
                // itself.
                Configuration.ClientCapabilities = defaultClientCapabilities;
            }
            else
            {
                // The indexer throws KeyNotFoundException if the defaults lack either key, so both
                // providers must be present in DefaultClientCapabilities.
                var requiredCloudProviders = defaultClientCapabilities["sf"];
                var requiredProxyCapabilities = defaultClientCapabilities["proxyservice"];

                if (!Configuration.ClientCapabilities.TryGetValue("sf", out var sfCapabilities))
                {
                    sfCapabilities = requiredCloudProviders;
                }
                else
                {
                    // Concat appends lazily and keeps duplicates. For example, existing [A] plus
                    // required [A, B] gives A, A, B.
                    sfCapabilities = sfCapabilities.Concat(requiredCloudProviders);
                }
                if (!Configuration.ClientCapabilities.TryGetValue("proxyservice", out var proxyCapabilities))
                {
                    proxyCapabilities = requiredProxyCapabilities;
                }
                else
                {
                    proxyCapabilities = proxyCapabilities.Concat(requiredProxyCapabilities);
                }
                // Written back under the same keys, replacing whatever was stored for these two
                // providers.
                Configuration.ClientCapabilities["sf"] = sfCapabilities;
                Configuration.ClientCapabilities["proxyservice"] = proxyCapabilities;
            }
        }

        /// <summary>
        /// Tries the same recovery as ExecuteInternal. On failure it sends a failed credential
        /// status, and it returns whether recovery succeeded.
        /// </summary>
        private async Task<bool> HandleTokenExpiry(OAuthToken token, Exception ex)
        {
            bool recoveredFromAuthFailure = await TryRecoverFromAuthFailure(token).ConfigureAwait(false);

            if (!recoveredFromAuthFailure)
            {
                Configuration.Logger?.Info("Failed to recover from auth failure: logging out " + ex.Message);
                SendCredentialStatusMessage(ex);
            }

            Configuration.Logger?.Info("Recovered from auth failure: retrying");

            return recoveredFromAuthFailure;
        }
    }
}
