/*
 * Keeps the in-memory OAuth token fresh and stores each new one, with one refresh task at a time.
 * Calls that arrive while a refresh runs join it and do not start another. A refresh is started
 * when the token has under five minutes left, when the current token is the one that just failed
 * authentication, or from a background loop that checks every ten minutes and refreshes when under
 * an hour remains. Each refresh puts the new token in the shared wrapper first, then persists it
 * under the local user's token path if one can be found.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Util.Extensions;
using System;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    public class TokenRefresher : ITokenRefresher
    {
        /// <summary>
        /// Guards every read and write of inProgressRefresh.
        /// </summary>
        private readonly object locker = new object();
        /// <summary>
        /// Null when no refresh is running; cleared by Refresh itself when it finishes.
        /// </summary>
        private Task inProgressRefresh;

        private const string LogTag = "[OAUTH]";
        /// <summary>
        /// For example, a token expiring in 45 minutes is refreshed by the background loop within
        /// about ten minutes, well before the five-minute threshold.
        /// </summary>
        private readonly TimeSpan earlyRefreshCheckInterval = TimeSpan.FromMinutes(10);
        private readonly TimeSpan earlyRefreshAttemptInterval = TimeSpan.FromHours(1);
        private readonly TimeSpan almostExpiredInterval = TimeSpan.FromMinutes(5);

        private readonly IOAuthServiceFactory oauthServiceFactory;
        private readonly ICredentialStorageProvider persistedTokenStore;
        private readonly IIdentityService identityService;
        private readonly ILocalUserService localUserService;
        private readonly ICurrentTokenWrapper currentTokenWrapper;
        private readonly ILogger logger;

        public TokenRefresher(IOAuthServiceFactory oauthServiceFactory,
            ICredentialStorageProvider persistedTokenStore,
            IIdentityService identityService,
            ILocalUserService localUserService,
            ICurrentTokenWrapper currentTokenWrapper,
            ILogger logger)
        {
            this.oauthServiceFactory = oauthServiceFactory;
            this.persistedTokenStore = persistedTokenStore;
            this.identityService = identityService;
            this.localUserService = localUserService;
            this.currentTokenWrapper = currentTokenWrapper;
            this.logger = logger;
        }

        /// <summary>
        /// Fire-and-forget; each call starts another endless loop.
        /// </summary>
        public void Start()
        {
            EarlyRefreshLoop().Forget();
        }

        /// <summary>
        /// Also true for already expired tokens, since their remaining time is negative.
        /// </summary>
        public Task RefreshIfExpired()
        {
            return GetOrStartRefreshIf(TokenAlmostExpired);
        }

        public Task RefreshAfterAuthFailure(OAuthToken failedToken)
        {
            return GetOrStartRefreshIf(token => TokenFailedAuthentication(token, failedToken));
        }

        private async Task Refresh(OAuthToken oldToken)
        {
            try
            {
                logger.Trace($"{LogTag} refresh start");
                var oauth = oauthServiceFactory.GetInstance();
                var newToken = await oauth.RefreshOAuthTokenAsync(oldToken).ConfigureAwait(false);
                // Set before persistence, so the new token is used even if finding the token id or
                // storing it fails.
                currentTokenWrapper.Set(newToken);

                var tokenId = await GetOAuthTokenIdAsync().ConfigureAwait(false);
                if (tokenId != null)
                {
                    // Without a token id, the new token is kept only in memory.
                    persistedTokenStore.StoreOAuthToken(newToken, tokenId);
                }

                logger.Trace($"{LogTag} refresh end");
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} refresh failed");
                throw;
            }
            finally
            {
                // Runs on success and on failure, so the next call can start a new refresh.
                lock (locker)
                {
                    inProgressRefresh = null;
                }
            }
        }

        /// <summary>
        /// Prefers the signed-in user and falls back to the last logged-in user. Errors become null
        /// so they do not fail the refresh.
        /// </summary>
        private async Task<string> GetOAuthTokenIdAsync()
        {
            try
            {
                var localUser = identityService.LocalUser;
                if (localUser == null)
                {
                    localUser = await localUserService.GetLastLoggedInUserAsync().ConfigureAwait(false);
                }
                return localUser?.OAuthTokenPath;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Not able to get oauth token id: " + ex.Message);
                return null;
            }
        }

        private Task GetOrStartRefreshIf(Predicate<OAuthToken> shouldRefresh)
        {
            lock (locker)
            {
                if (inProgressRefresh != null)
                {
                    // A running refresh is joined through ContinueAsync without checking this
                    // caller's predicate.
                    return inProgressRefresh.ContinueAsync();
                }

                // With no current token there is nothing to refresh, and the caller sees success.
                if (!currentTokenWrapper.TryGet(out var token))
                {
                    return Task.CompletedTask;
                }

                if (!shouldRefresh(token))
                {
                    return Task.CompletedTask;
                }

                // Stored before the lock is released, so concurrent callers find it. Task.Run
                // keeps Refresh's work off the caller's thread.
                inProgressRefresh = Task.Run(() => Refresh(token));

                return inProgressRefresh;
            }
        }

        private bool TokenAlmostExpired(OAuthToken token)
        {
            // For example, 3 minutes left gives 3 < 5, so a refresh starts.
            return token.ExpirationDate - DateTimeOffset.Now < almostExpiredInterval;
        }

        private bool TokenFailedAuthentication(OAuthToken token, OAuthToken failedToken)
        {
            // If another refresh has already replaced the failed token, the access tokens differ
            // and no refresh starts.
            return string.Equals(token.AccessToken, failedToken.AccessToken, StringComparison.OrdinalIgnoreCase);
        }

        private async Task EarlyRefreshLoop()
        {
            while (true)
            {
                // Waits before the first check, so nothing happens in the first ten minutes after
                // Start.
                await Task.Delay(earlyRefreshCheckInterval).ConfigureAwait(false);
                try
                {
                    await GetOrStartRefreshIf(ShouldTryEarlyRefresh).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Failures are logged at trace level and the loop continues.
                    logger.Trace(ex, "Failed to refresh token");
                }
            }
        }

        private bool ShouldTryEarlyRefresh(OAuthToken token)
        {
            return token.ExpirationDate - DateTimeOffset.Now < earlyRefreshAttemptInterval;
        }
    }
}
