using System;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Orbit
{
    /// <summary>
    /// Base for per-account factories of PartnerListener.
    /// </summary>
    internal abstract class PartnerListenerFactory
    {
        protected Account AccountIdentity { get; }

        protected string AccountId { get; } = string.Empty;

        protected string AccountToken { get; } = string.Empty;

        protected PartnerListenerFactory(string accountId, string accountToken)
        {
            if (!string.IsNullOrWhiteSpace(accountId))
            {
                AccountId = accountId;
            }

            if (!string.IsNullOrWhiteSpace(accountToken))
            {
                AccountToken = accountToken;
            }
        }

        protected PartnerListenerFactory(Account accountIdentity)
        {
            AccountIdentity = accountIdentity;
        }

        public static PartnerListenerFactory GetInstance(Account account)
        {
            return new DefaultPartnerListenerFactory(account);
        }

        public static PartnerListenerFactory GetInstance(string accountId, string accessToken)
        {
            return new DefaultPartnerListenerFactory(accountId, accessToken);
        }

        /// <summary>
        /// Returns null when the subclass throws, after logging the error.
        /// </summary>
        public PartnerListener GetPartnerListener()
        {
            PartnerListener partnerListener = null;
            try
            {
                partnerListener = OnGetPartnerListener();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PartnerListenerFactory)).Error(e.ToString());
            }

            return partnerListener;
        }

        protected abstract PartnerListener OnGetPartnerListener();
    }
}
