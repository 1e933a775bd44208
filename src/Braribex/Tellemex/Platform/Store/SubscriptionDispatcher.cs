/*
 * Defines a dispatcher that reads a subscription's chosen app list, group id and plan id, in
 * synchronous and Task-based forms, and that can switch to another account. Each public method
 * calls its matching protected abstract On* hook inside try/catch. On failure it logs the
 * exception through Logger and returns a fallback instead of throwing: a fresh GetAppListResult,
 * null for ids, or the dispatcher itself for SetAccount. Input checks on group names and account
 * values run here before any hook is called, so subclasses implement only the hooks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    [Obsolete("This class is obsoleted. Please use SubscriptionManager")]
    abstract internal class SubscriptionDispatcher
    {
        /// <summary>
        /// The members carry explicit numbers, and Unknown is 0. A GetAppListResult whose Status no
        /// hook set therefore reports Unknown.
        /// </summary>
        public enum GetAppListStatus
        {
            Unknown = 0,
            Ok = 1,
            InvalidPlan = 2,
            InvalidResponse = 3,
            InvalidToken = 4,
            InvalidUri = 5,
            NetworkError = 6,
            ServerError = 7,
        }

        [Obsolete("This class is obsoleted.")]
        public class GetAppListResult
        {
            public GetAppListStatus Status { get; set; }
            /// <summary>
            /// A new result starts with an empty list rather than null.
            /// </summary>
            public List<string> AppList { get; set; } = new List<string>();
        }

        // <summary>
        // Get chosen app list information asynchronously
        // </summary>
        // <returns>Task of chosen app info list</returns>
        public async Task<GetAppListResult> GetChosenAppListAsync()
        {
            // If the hook throws or its task faults, the await rethrows into the catch, and the
            // caller gets this fresh result with Status Unknown and an empty AppList. A null task
            // also lands in the catch, because awaiting null throws. A hook that completes with a
            // null result makes this method return null.
            GetAppListResult result = new GetAppListResult();
            try
            {
                // ConfigureAwait(false) means the rest of this method does not resume on the
                // caller's synchronization context.
                result = await OnGetChosenAppListAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionDispatcher)).Error(e.ToString(), "GetChosenAppListAsync");
            }
            return result;
        }

        // <summary>
        // Get group id asynchronously
        // </summary>
        // <returns>Task of group id</returns>
        public Task<string> GetGroupIdAsync()
        {
            // This overload reads the group name from FeatureFactory.Internal, as GetGroupId() does,
            // so the two ask for the same group.
            return GetGroupIdAsync(Platform.Util.FeatureFactory.Internal.StoreSubscriptionDispatcherGroupName);
        }

        // <summary>
        // Get group id asynchronously
        // </summary>
        // <param name="groupName">Group name</param>
        // <returns>Task of group id</returns>
        public async Task<string> GetGroupIdAsync(string groupName)
        {
            // Null, empty or whitespace names get null back before the hook runs, so the hook
            // never sees them.
            if (string.IsNullOrWhiteSpace(groupName))
            {
                return null;
            }

            string result = null;
            try
            {
                result = await OnGetGroupIdAsync(groupName).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionDispatcher)).Error(e.ToString(), "GetGroupIdAsync");
            }
            return result;
        }

        // <summary>
        // Get plan id asynchronously
        // </summary>
        // <returns>Task of plan id</returns>
        public async Task<string> GetPlanIdAsync()
        {
            // Null is returned both when the hook throws and when the hook itself yields null, so
            // callers cannot tell the two apart.
            string result = null;
            try
            {
                result = await OnGetPlanIdAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionDispatcher)).Error(e.ToString(), "GetPlanIdAsync");
            }
            return result;
        }

        // <summary>
        // Get chosen app information list
        // </summary>
        // <returns>Chosen app information list</returns>
        public GetAppListResult GetChosenAppList()
        {
            // On an exception the caller gets this fresh result, with Status Unknown and an empty
            // AppList.
            GetAppListResult result = new GetAppListResult();
            try
            {
                result = OnGetChosenAppList();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionDispatcher)).Error(e.ToString(), "GetChosenAppList");
            }
            return result;
        }

        // <summary>
        // Get group id
        // </summary>
        // <returns>Group id</returns>
        public string GetGroupId()
        {
            return GetGroupId(Platform.Util.FeatureFactory.Internal.StoreSubscriptionDispatcherGroupName);
        }

        // <summary>
        // Get group id
        // </summary>
        // <param name="groupName">Group name</param>
        // <returns>Group id</returns>
        public string GetGroupId(string groupName)
        {
            // Uses the same guard as the async overload: a blank name returns null without calling
            // OnGetGroupId.
            if (string.IsNullOrWhiteSpace(groupName))
            {
                return null;
            }

            string result = null;
            try
            {
                result = OnGetGroupId(groupName);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionDispatcher)).Error(e.ToString(), "GetGroupId");
            }
            return result;
        }

        // <summary>
        // Get plan id
        // </summary>
        // <returns>Plan id</returns>
        public string GetPlanId()
        {
            string result = null;
            try
            {
                result = OnGetPlanId();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionDispatcher)).Error(e.ToString(), "GetPlanId");
            }
            return result;
        }

        // <summary>
        // Set account
        // </summary>
        // <param name="account">Account</param>
        // <returns>Self reference</returns>
        public SubscriptionDispatcher SetAccount(Account account)
        {
            // A null account leaves the dispatcher as it is and returns this. The hook may return
            // a different dispatcher, so callers should keep using the returned object.
            if (account == null)
            {
                return this;
            }

            SubscriptionDispatcher result = this;
            try
            {
                result = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionDispatcher)).Error(e.ToString(), "SetAccount");
            }
            return result;
        }

        // <summary>
        // Set account
        // </summary>
        // <param name="accountId">Account id</param>
        // <param name="accountToken">Account token</param>
        // <returns>Self reference</returns>
        public SubscriptionDispatcher SetAccount(string accountId, string accountToken)
        {
            // Both values must be non-blank. For example, ("42", " ") returns this without calling
            // the hook.
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            SubscriptionDispatcher result = this;
            try
            {
                result = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionDispatcher)).Error(e.ToString(), "SetAccount");
            }
            return result;
        }

        /// <summary>
        /// Each async hook's exceptions and faulted tasks are caught by its public wrapper.
        /// </summary>
        protected abstract Task<GetAppListResult> OnGetChosenAppListAsync();
        protected abstract Task<string> OnGetGroupIdAsync(string groupName);
        protected abstract Task<string> OnGetPlanIdAsync();

        protected abstract GetAppListResult OnGetChosenAppList();
        protected abstract string OnGetGroupId(string groupName);
        protected abstract string OnGetPlanId();

        /// <summary>
        /// The returned dispatcher is handed straight back to the caller of SetAccount; if this
        /// hook throws, the caller receives the original dispatcher.
        /// </summary>
        protected abstract SubscriptionDispatcher OnSetAccount(Account account);
        protected abstract SubscriptionDispatcher OnSetAccount(string accountId, string accountToken);
    }
}
