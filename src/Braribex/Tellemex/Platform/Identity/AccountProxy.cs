/*
 * Wraps an optional Account together with a fallback id and access token. The getters prefer the
 * account's values and use a fallback only when the account is absent or yields a null, empty or
 * whitespace value. Refresh and verification are delegated to the account. The setters return
 * this, so they can be chained.
 */
using System;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Identity
{
    internal class AccountProxy
    {
        private Account _account;
        private string _fallbackAccessToken;
        private string _fallbackAccountId;

        public string GetAccessToken()
        {
            var result = _account?.GetAccessToken();

            // For example, if the account returns " ", the fallback token is used. The fallback
            // may itself be null if it was never set.
            if (string.IsNullOrWhiteSpace(result))
                result = _fallbackAccessToken;

            return result;
        }

        public Account GetAccount()
        {
            return _account;
        }

        public string GetId()
        {
            var result = _account?.GetId();

            if (string.IsNullOrWhiteSpace(result))
                result = _fallbackAccountId;

            return result;
        }

        public ServiceRequest GetServiceRequest(Uri uri)
        {
            // A null uri yields null instead of a request. Otherwise the request is built with
            // this proxy itself.
            return uri == null ? null : new ServiceRequest(this, uri);
        }

        public bool RequestTokenRefresh()
        {
            // Without an account nothing can be refreshed, so the method reports false and does
            // not touch the fallback token.
            if (_account == null) return false;

            Logger.GetInstance(typeof(AccountProxy))
                .Info("Try to refresh tokens.", "RequestTokenRefresh");
            return _account.RequestTokenRefresh();
        }

        public AccountProxy SetAccount(Account account)
        {
            _account = account;
            return this;
        }

        public AccountProxy SetFallbackAccessToken(string fallbackAccessToken)
        {
            _fallbackAccessToken = fallbackAccessToken;
            return this;
        }

        public AccountProxy SetFallbackAccountId(string fallbackAccountId)
        {
            _fallbackAccountId = fallbackAccountId;
            return this;
        }
        
        public bool TokenVerifyManually()
        {
            // With no account the token counts as valid (true), so fallback credentials are never
            // checked here.
            if (_account == null) return true;

            var result = _account.TokenVerifyManually();
            if (!result) Logger.GetInstance(typeof(AccountProxy))
                .Error("Token expired", "TokenVerifyManually");

            return result;
        }
        
        public async System.Threading.Tasks.Task<bool> TokenVerifyManuallyAsync()
        {
            if (_account == null) return true;

            // Delegates the check to the account and only adds an error log entry when it fails.
            var result = await _account.TokenVerifyManuallyAsync().ConfigureAwait(false);
            if (!result) Logger.GetInstance(typeof(AccountProxy))
                .Error("Token expired in async", "TokenVerifyManuallyAsync");

            return result;
        }
    }
}
