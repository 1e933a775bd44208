/*
 * Obtains session tokens and stores account settings through protected abstract hooks supplied by
 * a subclass. Both forms of GetSessionToken pass the RSA provider and the optional app id straight
 * to the hook without checks of their own. If the hook throws, they log the error and return null.
 * SetAccount skips the hook on missing input and otherwise returns whichever manager the hook
 * hands back, falling back to the current instance on failure.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract class SessionTokenManager
    {
        /// <summary>
        /// appId defaults to an empty string both here and on the public wrappers.
        /// </summary>
        protected abstract Task<SessionToken> OnGetSessionTokenAsync(RSACryptoServiceProvider provider, string appId = "");

        protected abstract SessionToken OnGetSessionToken(RSACryptoServiceProvider provider, string appId = "");

        protected abstract SessionTokenManager OnSetAccount(Account account);

        protected abstract SessionTokenManager OnSetAccount(string accountId, string accountToken);

        public async Task<SessionToken> GetSessionTokenAsync(RSACryptoServiceProvider provider, string appId = "")
        {
            // Null is the failure value here, unlike the other managers, which return a default
            // result object.
            SessionToken result = null;
            try
            {
                result = await OnGetSessionTokenAsync(provider, appId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SessionTokenManager)).Error(e.ToString(), nameof(GetSessionTokenAsync));
            }

            return result;
        }

        public SessionToken GetSessionToken(RSACryptoServiceProvider provider, string appId = "")
        {
            SessionToken result = null;
            try
            {
                result = OnGetSessionToken(provider, appId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SessionTokenManager)).Error(e.ToString(), nameof(GetSessionToken));
            }

            return result;
        }

        public SessionTokenManager SetAccount(Account account)
        {
            // A null account skips the hook and keeps this instance.
            if (account == null)
            {
                return this;
            }

            SessionTokenManager manager = this;
            try
            {
                manager = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SessionTokenManager)).Error(e.ToString(), nameof(SetAccount));
            }

            return manager;
        }

        public SessionTokenManager SetAccount(string accountId, string accountToken)
        {
            // The id and the token must both be non-blank, otherwise the call returns this
            // unchanged.
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            // If the hook throws, the caller keeps working with this instance.
            SessionTokenManager manager = this;
            try
            {
                manager = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SessionTokenManager)).Error(e.ToString(), nameof(SetAccount));
            }

            return manager;
        }

        /// <summary>
        /// Plain holder for the values a hook returns. Both properties start as null until set.
        /// </summary>
        public class SessionToken
        {
            public string Key { get; set; }

            public string Token { get; set; }
        }
    }
}
