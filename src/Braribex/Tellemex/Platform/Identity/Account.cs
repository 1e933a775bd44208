/*
 * Wraps each account operation in a public method that calls a protected On* override supplied by
 * a subclass. Any exception the override throws is logged under the Account logger, tagged with
 * the method name, and a neutral value is returned instead: false for checks and requests, an
 * empty string for tokens and the id, and 0 for the expiry time. Callers never see an exception
 * from these calls, but cannot tell a failed call from a genuine false, empty or zero answer.
 */
using System;
using System.Threading.Tasks;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Identity
{
    internal abstract partial class Account
    {
        public async Task<bool> TokenVerifyManuallyAsync()
        {
            // Stays false if the awaited override throws, so a faulted verification reads the same
            // as a rejected one.
            var result = false;
            try
            {
                // ConfigureAwait(false) lets the continuation resume on any thread, so the logging
                // and the return do not need the caller's synchronization context.
                result = await OnTokenVerifyManuallyAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(Account)).Error(e.ToString(), "TokenVerifyManuallyAsync");
            }

            return result;
        }

        protected abstract Task<bool> OnTokenVerifyManuallyAsync();
    }

    internal abstract partial class Account
    {
        public string GetAccessToken()
        {
            // An empty string is returned when the override throws; a null returned by the
            // override passes through unchanged.
            var result = string.Empty;
            try
            {
                result = OnGetAccessToken();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(Account)).Error(e.ToString(), "GetAccessToken");
            }

            return result;
        }

        public string GetId()
        {
            var result = string.Empty;
            try
            {
                result = OnGetId();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(Account)).Error(e.ToString(), "GetId");
            }

            return result;
        }

        public string GetRefreshToken()
        {
            var result = string.Empty;
            try
            {
                result = OnGetRefreshToken();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(Account)).Error(e.ToString(), "GetRefreshToken");
            }

            return result;
        }

        public long GetTokenExpiryTimeUtcInMilli()
        {
            // 0 is both the default and the failure value, so a throwing override cannot be told
            // apart from an expiry time of 0.
            long result = 0;
            try
            {
                result = OnGetTokenExpiryTimeUtcInMilli();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(Account)).Error(e.ToString(), "GetTokenExpiryTimeUtcInMilli");
            }

            return result;
        }

        public bool RequestTokenRefresh()
        {
            // False covers both a refused refresh and an exception from the override.
            var result = false;
            try
            {
                result = OnRequestTokenRefresh();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(Account)).Error(e.ToString(), "RequestTokenRefresh");
            }

            return result;
        }

        public bool RequestTokenVerify()
        {
            var result = false;
            try
            {
                result = OnRequestTokenVerify();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(Account)).Error(e.ToString(), "RequestTokenVerify");
            }

            return result;
        }

        public bool TokenVerifyManually()
        {
            var result = false;
            try
            {
                result = OnTokenVerifyManually();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(Account)).Error(e.ToString(), "TokenVerifyManually");
            }

            return result;
        }

        protected abstract string OnGetAccessToken();

        protected abstract string OnGetId();

        protected abstract string OnGetRefreshToken();

        protected abstract long OnGetTokenExpiryTimeUtcInMilli();

        protected abstract bool OnRequestTokenRefresh();

        protected abstract bool OnRequestTokenVerify();

        protected abstract bool OnTokenVerifyManually();
    }
}
