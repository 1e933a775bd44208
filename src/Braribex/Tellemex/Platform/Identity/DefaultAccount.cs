/*
 * Stores one account's id, tokens and timestamps in private fields, which are filled through
 * chained setters. The setters ignore null or whitespace strings and non-positive times, so a
 * stored value can be replaced but never cleared. Token verification and refresh go through the
 * attached AccountManager. The Request methods start that work on a thread-pool task and return
 * true at once, without waiting for the outcome.
 */
using System.Threading.Tasks;
using Account = Braribex.Tellemex.Platform.Identity.Account;

namespace Braribex.Tellemex.Platform.Identity
{
    internal class DefaultAccount : Account
    {
        /// <summary>
        /// The string fields start as string.Empty, so the getters never return null.
        /// </summary>
        private string _accessToken = string.Empty;

        private AccountManager _accountManager;
        private string _id = string.Empty;
        private long _lastRefreshAttemptTimeInMilli;
        private long _loginTimeUtcInMilli;
        private string _refreshToken = string.Empty;
        private long _tokenExpiryTimeUtcInMilli;

        protected override async Task<bool> OnTokenVerifyManuallyAsync()
        {
            // Without a manager, verification fails (false). This is the opposite of AccountProxy,
            // which treats a missing account as valid.
            if (_accountManager == null) return false;
            return await _accountManager.VerifyTokenManuallyAsync(_id).ConfigureAwait(false);
        }

        public long GetLastRefreshAttemptTimeInMilli()
        {
            return _lastRefreshAttemptTimeInMilli;
        }

        public long GetLoginTimeUtcInMilli()
        {
            return _loginTimeUtcInMilli;
        }

        protected override string OnGetAccessToken()
        {
            return _accessToken;
        }

        protected override string OnGetId()
        {
            return _id;
        }

        protected override string OnGetRefreshToken()
        {
            return _refreshToken;
        }

        protected override long OnGetTokenExpiryTimeUtcInMilli()
        {
            return _tokenExpiryTimeUtcInMilli;
        }

        protected override bool OnRequestTokenRefresh()
        {
            // This is fire-and-forget: true means only that the task was queued, not that the
            // refresh succeeded. The refresh result is not read here.
            Task.Run(() =>
            {
                _accountManager?.RefreshTokensManually();
            });
            return true;
        }

        protected override bool OnRequestTokenVerify()
        {
            Task.Run(() =>
            {
                // The verification result is discarded. Callers that need the answer should use
                // TokenVerifyManually or its async form.
                OnTokenVerifyManually();
            });
            return true;
        }

        protected override bool OnTokenVerifyManually()
        {
            // A missing manager yields false rather than throwing.
            return _accountManager?.VerifyTokenManually(_id) ?? false;
        }

        public DefaultAccount SetAccessToken(string accessToken)
        {
            // A blank value is ignored, so SetAccessToken("") keeps the previous token instead of
            // erasing it.
            if (!string.IsNullOrWhiteSpace(accessToken))
                _accessToken = accessToken;
            return this;
        }

        public DefaultAccount SetAccountManager(AccountManager accountManager)
        {
            // A null manager is ignored, so an attached manager cannot be detached through this
            // setter.
            if (accountManager != null)
                _accountManager = accountManager;

            return this;
        }

        public DefaultAccount SetId(string id)
        {
            if (!string.IsNullOrWhiteSpace(id))
                _id = id;

            return this;
        }

        public DefaultAccount SetLastRefreshAttemptTimeInMilli(long lastRefreshAttemptTime)
        {
            // Zero or negative values are ignored. For example,
            // SetLastRefreshAttemptTimeInMilli(0) leaves the earlier time unchanged.
            if (lastRefreshAttemptTime > 0)
                _lastRefreshAttemptTimeInMilli = lastRefreshAttemptTime;

            return this;
        }

        public DefaultAccount SetLoginTimeUtcInMilli(long loginTimeInMilli)
        {
            if (loginTimeInMilli > 0)
                _loginTimeUtcInMilli = loginTimeInMilli;

            return this;
        }

        public DefaultAccount SetRefreshToken(string refreshToken)
        {
            if (!string.IsNullOrWhiteSpace(refreshToken))
                _refreshToken = refreshToken;

            return this;
        }

        public DefaultAccount SetTokenExpiryTimeUtcInMilli(long tokenExpiryTimeUtcInMilli)
        {
            // As with the other time setters, a non-positive expiry is ignored and the stored
            // expiry stays as it was.
            if (tokenExpiryTimeUtcInMilli > 0)
                _tokenExpiryTimeUtcInMilli = tokenExpiryTimeUtcInMilli;

            return this;
        }
    }
}
