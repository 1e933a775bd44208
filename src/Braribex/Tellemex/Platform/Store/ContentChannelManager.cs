/*
 * Defines the abstract template for looking up which sales channels each app ID belongs to, along
 * with the account binding it needs. Public methods check their input and then call the matching
 * protected On... hook that a subclass implements. Any exception from that hook is logged and
 * replaced by a fallback value. Each lookup has a task-based and a blocking form with the same
 * checks, and the single-argument overloads pass FullSync and an empty branch. SetAccount returns
 * whatever manager instance the hook returns, or this one when input is rejected or the hook
 * throws.
 */
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Log;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Braribex.Tellemex.Platform.Store
{
    abstract class ContentChannelManager : ServiceManagerFactory.IIdentifiable
    {
        protected abstract Task<GetContentChannelListResult> OnGetContentChannelListAsync(ServiceManagerFactory.SyncType syncType, List<string> appIdList, string branch);
        protected abstract GetContentChannelListResult OnGetContentChannelList(ServiceManagerFactory.SyncType syncType, List<string> appIdList, string branch);
        protected abstract ContentChannelManager OnSetAccount(Account account);
        protected abstract ContentChannelManager OnSetAccount(string accountId, string accountToken);

        /// <summary>
        /// Each channel carries a lowercase Description tag that differs from its member name; for
        /// example, TellemexStore carries "tellemex" and TellemexArcade carries "arcade".
        /// </summary>
        public enum ChannelType
        {
            [Description("unknown")]
            Unknown,
            [Description("tellemex")]
            TellemexStore,
            [Description("arcade")]
            TellemexArcade,
            [Description("subscription")]
            TellemexSubscription,
            [Description("amazon")]
            Amazon
        }

        public class ContentChannelInfo
        {
            public string AppId { get; set; }

            /// <summary>
            /// Starts as an empty list, so a freshly constructed ContentChannelInfo can be iterated
            /// without a null check.
            /// </summary>
            public List<ChannelType> ChannelList { get; set; } = new List<ChannelType>();
        }

        public class GetContentChannelListResult
        {
            public long CheckedTimeUtcInMilli { get; set; }

            public ServiceManagerFactory.ResultStatus Status { get; set; }

            public List<ContentChannelInfo> ContentList { get; set; } = new List<ContentChannelInfo>();
        }

        public Task<GetContentChannelListResult> GetContentChannelListAsync(List<string> appIdList)
        {
            return GetContentChannelListAsync(ServiceManagerFactory.SyncType.FullSync, appIdList, string.Empty);
        }

        public async Task<GetContentChannelListResult> GetContentChannelListAsync(ServiceManagerFactory.SyncType syncType, List<string> appIdList, string branch)
        {
            // A null or empty ID list is rejected before the hook runs: the result carries
            // InvalidData, an empty ContentList and a zero check time.
            if (appIdList == null || appIdList.Count <= 0)
            {
                return new GetContentChannelListResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidData
                };
            }

            // If the hook throws, this pre-built instance is returned as it is: Status stays at
            // the enum's default value, ContentList is empty and the time is zero.
            var result = new GetContentChannelListResult();
            try
            {
                // ConfigureAwait(false) lets the continuation run without the caller's
                // synchronization context; whatever the hook returns replaces the fallback.
                result = await OnGetContentChannelListAsync(syncType, appIdList, branch).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentChannelManager)).Error(ex.ToString(), "GetContentChannelListAsync");
            }
            return result;
        }

        public GetContentChannelListResult GetContentChannelList(List<string> appIdList)
        {
            return GetContentChannelList(ServiceManagerFactory.SyncType.FullSync, appIdList, string.Empty);
        }

        public GetContentChannelListResult GetContentChannelList(ServiceManagerFactory.SyncType syncType, List<string> appIdList, string branch)
        {
            if (appIdList == null || appIdList.Count <= 0)
            {
                return new GetContentChannelListResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidData
                };
            }

            var result = new GetContentChannelListResult();
            try
            {
                result = OnGetContentChannelList(syncType, appIdList, branch);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentChannelManager)).Error(ex.ToString(), "GetContentChannelList");
            }
            return result;
        }

        public ServiceManagerFactory.IIdentifiable SetAccount(Account account)
        {
            if (account == null)
            {
                return this;
            }

            var result = this;
            try
            {
                result = OnSetAccount(account);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentChannelManager)).Error(ex.ToString(), "SetAccount");
            }
            return result;
        }

        public ServiceManagerFactory.IIdentifiable SetAccount(string accountId, string accountToken)
        {
            // Both the ID and the token must be non-blank; otherwise the current instance comes
            // back untouched and the hook is not called.
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            var result = this;
            try
            {
                result = OnSetAccount(accountId, accountToken);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentChannelManager)).Error(ex.ToString(), "SetAccount");
            }
            return result;
        }
    }
}
