/*
 * Wraps abstract PIN and wallet-balance operations so that exceptions from the implementations do
 * not reach callers. Each public method, synchronous or async, calls its matching protected On*
 * hook inside a try block. On failure it logs the exception and returns a freshly constructed
 * result whose status enum holds its zero value, Unknown. SetAccount follows the same pattern but
 * returns a PaymentManager, which the hook may replace with another instance, so calls can be
 * chained.
 */
using System;
using System.Threading.Tasks;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Subclasses implement the On* hooks, and the public methods add only the logging and fallback
    /// around them.
    /// </summary>
    internal abstract class PaymentManager
    {
        protected abstract Task<CheckPinIsSetResult> OnCheckPinIsSetAsync();

        protected abstract Task<GetPinInfoResult> OnGetPinInfoAsync();

        protected abstract Task<GetWalletBalanceResult> OnGetWalletBalanceAsync();

        protected abstract CheckPinIsSetResult OnCheckPinIsSet();

        protected abstract GetPinInfoResult OnGetPinInfo();

        protected abstract GetWalletBalanceResult OnGetWalletBalance();

        protected abstract PaymentManager OnSetAccount(Account account);

        protected abstract PaymentManager OnSetAccount(string accountId, string accountToken);

        /// <summary>
        /// ConfigureAwait(false) lets the rest run without returning to the caller's
        /// synchronization context; a faulted task rethrows at the await, and the catch then
        /// supplies IsSet false with Status Unknown. A hook that returns null is passed through as
        /// null.
        /// </summary>
        public async Task<CheckPinIsSetResult> CheckPinIsSetAsync()
        {
            var result = new CheckPinIsSetResult();
            try
            {
                result = await OnCheckPinIsSetAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PaymentManager)).Error(e.ToString(), "CheckPinIsSetAsync");
            }

            return result;
        }

        public async Task<GetPinInfoResult> GetPinInfoAsync()
        {
            var result = new GetPinInfoResult();
            try
            {
                // On failure the caller receives IsSet and IsLocked false, RetryLeft 0 and Status
                // Unknown, so RetryLeft must be read together with Status.
                result = await OnGetPinInfoAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PaymentManager)).Error(e.ToString(), "GetPinInfoAsync");
            }

            return result;
        }

        public async Task<GetWalletBalanceResult> GetWalletBalanceAsync()
        {
            var result = new GetWalletBalanceResult();
            try
            {
                // On failure Balance and Currency stay null rather than empty, and Status is
                // Unknown.
                result = await OnGetWalletBalanceAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PaymentManager)).Error(e.ToString(), "GetWalletBalanceAsync");
            }

            return result;
        }

        /// <summary>
        /// The synchronous form has the same fallback as CheckPinIsSetAsync but calls the separate
        /// OnCheckPinIsSet hook, not the async one.
        /// </summary>
        public CheckPinIsSetResult CheckPinIsSet()
        {
            var result = new CheckPinIsSetResult();
            try
            {
                result = OnCheckPinIsSet();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PaymentManager)).Error(e.ToString(), "CheckPinIsSet");
            }

            return result;
        }

        public GetPinInfoResult GetPinInfo()
        {
            var result = new GetPinInfoResult();
            try
            {
                result = OnGetPinInfo();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PaymentManager)).Error(e.ToString(), "GetPinInfo");
            }

            return result;
        }

        public GetWalletBalanceResult GetWalletBalance()
        {
            var result = new GetWalletBalanceResult();
            try
            {
                result = OnGetWalletBalance();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PaymentManager)).Error(e.ToString(), "GetWalletBalance");
            }

            return result;
        }

        /// <summary>
        /// A null account returns this without calling the hook, and a throwing hook also leaves
        /// this as the result, so callers cannot tell a skipped or failed switch from a hook that
        /// returned the same instance.
        /// </summary>
        public PaymentManager SetAccount(Account account)
        {
            if (account == null)
            {
                return this;
            }
            
            var manager = this;
            try
            {
                manager = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PaymentManager)).Error(e.ToString(), "SetAccount");
            }

            return manager;
        }

        /// <summary>
        /// Both id and token must be non-blank; if either is null or whitespace, nothing changes
        /// and this is returned.
        /// </summary>
        public PaymentManager SetAccount(string accountId, string accountToken)
        {
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            var manager = this;
            try
            {
                manager = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PaymentManager)).Error(e.ToString(), "SetAccount");
            }

            return manager;
        }

        /// <summary>
        /// Unknown is declared first and is therefore the default value, which the wrappers'
        /// fallback results carry.
        /// </summary>
        public enum CheckPinIsSetStatus
        {
            Unknown,
            Ok,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
        }

        public enum GetPinInfoStatus
        {
            Unknown,
            Ok,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
        }

        public enum GetWalletBalanceStatus
        {
            Unknown,
            Ok,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
        }

        /// <summary>
        /// A new instance has IsSet false and Status Unknown, which is exactly what callers see
        /// when the hook fails.
        /// </summary>
        public class CheckPinIsSetResult
        {
            public bool IsSet { get; set; }

            public CheckPinIsSetStatus Status { get; set; }
        }

        public class GetPinInfoResult
        {
            public bool IsSet { get; set; }

            public bool IsLocked { get; set; }

            public int RetryLeft { get; set; }

            public GetPinInfoStatus Status { get; set; }
        }

        public class GetWalletBalanceResult
        {
            public string Balance { get; set; }

            public string Currency { get; set; }

            public GetWalletBalanceStatus Status { get; set; }
        }
    }
}
