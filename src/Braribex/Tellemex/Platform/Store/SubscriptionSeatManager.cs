/*
 * Defines the seat-availability check and account binding that concrete subclasses supply through
 * protected hooks. Each public method first checks its input, then calls the matching abstract
 * hook inside a try block, logs any exception and returns a fallback instead of throwing. Callers
 * therefore get an InvalidData status for a blank app id, a result with both fields left at
 * Unknown when the hook throws, and the same manager back when account data is missing or binding
 * fails.
 */
using System;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Log;
using Logger = Braribex.Vita.Core.Log.Logger;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract class SubscriptionSeatManager
    {
        /// <summary>
        /// Unknown is listed first, so it is the value 0 that a freshly created result carries
        /// until a hook sets something else.
        /// </summary>
        public enum SeatAvailability
        {
            Unknown,
            Available,
            LimitExceeded,
        }
        
        public enum CheckSeatAvailabilityStatus
        {
            Unknown,
            Ok,
            InvalidData,
            InvalidUri,
            NetworkError,
            ServerError,
            ServerNotAvailable,
        }

        public class CheckSeatAvailabilityResult
        {
            public SeatAvailability Availability { get; set; }
            public CheckSeatAvailabilityStatus Status { get; set; }
        }
        
        /// <summary>
        /// A blank or whitespace app id never reaches the hook; for example "  " returns Status
        /// InvalidData with Availability still Unknown. The hook call sits inside the try, so both
        /// a synchronous throw and a faulted task end up logged and return the default result.
        /// ConfigureAwait(false) lets the continuation run without the caller's context.
        /// </summary>
        public async Task<CheckSeatAvailabilityResult> CheckSeatAvailabilityAsync(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new CheckSeatAvailabilityResult { Status = CheckSeatAvailabilityStatus.InvalidData };
            }

            var result = new CheckSeatAvailabilityResult();

            try
            {
                result = await OnCheckSeatAvailabilityAsync(appId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionSeatManager)).Error(e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Same validation and fallback as the async version, calling the synchronous hook instead.
        /// </summary>
        public CheckSeatAvailabilityResult CheckSeatAvailability(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new CheckSeatAvailabilityResult { Status = CheckSeatAvailabilityStatus.InvalidData };
            }

            var result = new CheckSeatAvailabilityResult();

            try
            {
                result = OnCheckSeatAvailability(appId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionSeatManager)).Error(e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Returns whatever the hook returns, which may be a different manager than this one. A
        /// null account, or a hook that throws, leaves the caller with this instance.
        /// </summary>
        public SubscriptionSeatManager SetAccount(Account account)
        {
            if (null == account)
            {
                return this;
            }

            var result = this;

            try
            {
                result = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionSeatManager)).Error(e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Both values must be non-blank; if either is missing the hook is skipped and this
        /// instance is returned unchanged.
        /// </summary>
        public SubscriptionSeatManager SetAccount(string accountId, string accountToken)
        {
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            var result = this;

            try
            {
                result = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionSeatManager)).Error(e.ToString());
            }

            return result;
        }
        
        /// <summary>
        /// Subclasses implement these four hooks; the public wrappers above catch and log any
        /// exception they throw.
        /// </summary>
        protected abstract Task<CheckSeatAvailabilityResult> OnCheckSeatAvailabilityAsync(string appId);
        protected abstract CheckSeatAvailabilityResult OnCheckSeatAvailability(string appId);
        protected abstract SubscriptionSeatManager OnSetAccount(Account account);
        protected abstract SubscriptionSeatManager OnSetAccount(string accountId, string accountToken);
    }
}
