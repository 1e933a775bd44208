/*
 * Builds and caches subscription-manager factories by reflection, and defines the abstract manager
 * those factories return. A caller gets a factory through a GetInstance overload. That overload
 * picks a concrete type (the one set by Register, or an explicit T) and looks it up in a shared
 * static dictionary keyed by type and account. If the entry is absent it builds one through a
 * public constructor, and it falls back to DefaultSubscriptionManagerFactory when building fails.
 * GetSubscriptionManager then asks the subclass for a SubscriptionManager, whose public methods
 * check their input, call a protected abstract hook, and turn thrown exceptions into a logged
 * error plus a default result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Identity;
using static Braribex.Tellemex.Platform.Identity.ServiceManagerFactory;
using Braribex.Tellemex.Platform.Store;
using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Store
{


    /// <summary>
    /// Marked Obsolete with the error flag false, so uses compile with a warning only. The class
    /// owns the static cache and the type registration. Subclasses supply OnGetSubscriptionManager
    /// and public constructors taking (Account) or (string, string), which DoGetInstance finds by
    /// reflection.
    /// </summary>
    [Obsolete("This class is obsoleted. Please use ServiceManagerFactory", false)]
    internal abstract class SubscriptionManagerFactory
    {
        /// <summary>
        /// Set only by the Account constructor. It stays null for factories built from an id and
        /// token, and for a null account.
        /// </summary>
        protected Account AccountIdentity { get; }
        /// <summary>
        /// Stays string.Empty unless the id-and-token constructor gets a non-blank id; the Account
        /// constructor never sets it.
        /// </summary>
        protected string AccountId { get; } = string.Empty;

        /// <summary>
        /// The private setter lets DoGetInstance overwrite the token on a cached instance. A blank
        /// value is never stored, so an empty token means none has been supplied.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;

        /// <summary>
        /// Shared cache for all factory types, keyed by the strings built in the two DoGetInstance
        /// overloads. This class never removes entries, so a factory lives as long as the process
        /// and each distinct key adds one.
        /// </summary>
        private static Dictionary<string, SubscriptionManagerFactory> Instances { get; } =
            new Dictionary<string, SubscriptionManagerFactory>();

        /// <summary>
        /// Guards every read and write of Instances. Construction runs outside it, so a slow
        /// constructor does not hold up lookups for other keys.
        /// </summary>
        private static readonly object InstancesLock = new object();

        /// <summary>
        /// The type used by the non-generic GetInstance overloads. Register replaces it, and it is
        /// read without taking InstancesLock.
        /// </summary>
        private static Type _defaultType = typeof(DefaultSubscriptionManagerFactory);

        /// <summary>
        /// Blank arguments leave the property at string.Empty rather than storing null or
        /// whitespace; e.g. ("  ", "t") gives AccountId "" and AccountToken "t".
        /// </summary>
        protected SubscriptionManagerFactory(string accountId, string accountToken)
        {
            if (!string.IsNullOrWhiteSpace(accountId))
                AccountId = accountId;
            if (!string.IsNullOrWhiteSpace(accountToken))
                AccountToken = accountToken;
        }

        /// <summary>
        /// A null account leaves AccountIdentity null instead of throwing; DoGetInstance has
        /// already rejected null before it reaches this constructor through reflection.
        /// </summary>
        protected SubscriptionManagerFactory(Account accountIdentity)
        {
            if (accountIdentity != null)
                AccountIdentity = accountIdentity;
        }

        /// <summary>
        /// Called only from GetSubscriptionManager, which catches anything it throws.
        /// </summary>
        protected abstract SubscriptionManager OnGetSubscriptionManager();

        /// <summary>
        /// Changes the type for later non-generic calls only. Factories already cached under the
        /// previous type's key stay in the cache, and GetInstance&lt;T&gt; for that type still
        /// returns them. The constraint guarantees a subclass, but not that it has a matching
        /// public constructor.
        /// </summary>
        public static void Register<T>() where T : SubscriptionManagerFactory
        {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(SubscriptionManagerFactory)).Info(
                $"Registered default {typeof(SubscriptionManagerFactory).Name} type to {_defaultType}",
                nameof(Register));
        }

        /// <summary>
        /// Any exception from DoGetInstance, such as a null account or a throwing constructor, is
        /// logged as fatal. The call then returns a new DefaultSubscriptionManagerFactory that is
        /// not cached, so each failing call builds another one.
        /// </summary>
        public static SubscriptionManagerFactory GetInstance(Account account)
        {
            try
            {
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionManagerFactory)).Fatal("Instance initialization error: " + e,
                    nameof(GetInstance));
                Logger.GetInstance(typeof(SubscriptionManagerFactory)).Info(
                    "Initializing " + typeof(DefaultSubscriptionManagerFactory).FullName + "...", nameof(GetInstance));
                return new DefaultSubscriptionManagerFactory(account);
            }
        }

        /// <summary>
        /// Same fallback as the Account overload. A null accountId makes DoGetInstance throw, so
        /// the result is an uncached default factory with an empty AccountId.
        /// </summary>
        public static SubscriptionManagerFactory GetInstance(string accountId, string accessToken)
        {
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionManagerFactory)).Fatal("Instance initialization error: " + e,
                    nameof(GetInstance));
                Logger.GetInstance(typeof(SubscriptionManagerFactory)).Info(
                    "Initializing " + typeof(DefaultSubscriptionManagerFactory).FullName + "...", nameof(GetInstance));
                return new DefaultSubscriptionManagerFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// Prefers the Account object and uses the id and token only when the proxy is null or
        /// GetAccount returns null. With a null proxy both values are null, which ends in the
        /// fallback default factory.
        /// </summary>
        internal static SubscriptionManagerFactory GetInstance(AccountProxy accountProxy)
        {
            var account = accountProxy?.GetAccount();
            if (account == null)
            {
                return GetInstance(accountProxy?.GetId(), accountProxy?.GetAccessToken());
            }
            return GetInstance(account);
        }

        /// <summary>
        /// Bypasses _defaultType and uses T for both construction and the cache key; the fallback
        /// is still DefaultSubscriptionManagerFactory, not T.
        /// </summary>
        public static SubscriptionManagerFactory GetInstance<T>(Account account) where T : SubscriptionManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionManagerFactory)).Fatal("Instance initialization error: " + e,
                    nameof(GetInstance));
                Logger.GetInstance(typeof(SubscriptionManagerFactory)).Info(
                    "Initializing " + typeof(DefaultSubscriptionManagerFactory).FullName + "...", nameof(GetInstance));
                return new DefaultSubscriptionManagerFactory(account);
            }
        }

        /// <summary>
        /// Id-and-token form of GetInstance&lt;T&gt;, with the same uncached default fallback on
        /// any exception.
        /// </summary>
        public static SubscriptionManagerFactory GetInstance<T>(string accountId, string accessToken)
            where T : SubscriptionManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionManagerFactory)).Fatal("Instance initialization error: " + e,
                    nameof(GetInstance));
                Logger.GetInstance(typeof(SubscriptionManagerFactory)).Info(
                    "Initializing " + typeof(DefaultSubscriptionManagerFactory).FullName + "...", nameof(GetInstance));
                return new DefaultSubscriptionManagerFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// Mirrors the non-generic proxy overload but keeps T on both branches.
        /// </summary>
        internal static SubscriptionManagerFactory GetInstance<T>(AccountProxy accountProxy) where T : SubscriptionManagerFactory
        {
            var account = accountProxy?.GetAccount();
            if (account == null)
            {
                return GetInstance<T>(accountProxy?.GetId(), accountProxy?.GetAccessToken());
            }
            return GetInstance<T>(account);
        }

        /// <summary>
        /// Returns the cached factory for this type and account if there is one. Otherwise it
        /// builds one through a public (Account) constructor, or else a default factory, and caches
        /// what it built.
        /// </summary>
        private static SubscriptionManagerFactory DoGetInstance(Type type, Account account)
        {
            // Throws rather than returning; every caller of this method catches the exception and
            // hands back an uncached default factory.
            if (account == null)
                throw new ArgumentException("Invalid arguments to get " + typeof(SubscriptionManagerFactory).Name +
                                            " instance");

            // The key is "<type full name>_account_<account id>". Account.GetId() is called
            // on every lookup.
            var key = type.FullName + "_account_" + account.GetId();

            SubscriptionManagerFactory instance = null;
            lock (InstancesLock)
            {
                // ContainsKey and the indexer both run inside the lock, so no other thread can
                // change the entry between them.
                if (Instances.ContainsKey(key))
                    instance = Instances[key];
            }

            if (instance == null)
            {
                // The id passes through Mask() only for the log message; the cache key above uses
                // the raw id.
                Logger.GetInstance(typeof(SubscriptionManagerFactory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...",
                    nameof(DoGetInstance));

                // Type.GetConstructor(Type[]) finds only public instance constructors. A subclass
                // whose (Account) constructor is protected or private therefore yields null here
                // and falls to the default factory below.
                var constructor = type.GetConstructor(new[] { typeof(Account) });
                if (constructor != null)
                {
                    // An exception thrown inside the constructor comes out wrapped in
                    // TargetInvocationException and leaves this method, reaching the caller's
                    // catch.
                    instance = (SubscriptionManagerFactory)constructor.Invoke(new object[] { account });
                }
            }

            // Reached when the type has no public (Account) constructor. The default factory is
            // then cached under the requested type's key, e.g. "MyFactory_account_42", so later
            // calls for that type and account get the default again without another reflection
            // attempt.
            if (instance == null)
            {
                Logger.GetInstance(typeof(SubscriptionManagerFactory)).Info(
                    "Initializing " + typeof(DefaultSubscriptionManagerFactory).FullName + "...",
                    nameof(DoGetInstance));
                instance = new DefaultSubscriptionManagerFactory(account);
            }

            // The cache is read and written under the lock, but in separate steps. Two callers racing on a new
            // key may each build an instance. Only the first is stored, but each caller still
            // returns the instance it built, so the second one is not the cached one.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                    Instances.Add(key, instance);
            }

            return instance;
        }

        /// <summary>
        /// Same lookup, build and cache steps as the Account overload, but keyed by the id string
        /// and built through a public (string, string) constructor. The token is then refreshed on
        /// the result.
        /// </summary>
        private static SubscriptionManagerFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            // Only null is rejected. An empty or blank id passes, giving a key such as
            // "MyFactory_id_" and a factory whose AccountId stays empty, and a null accessToken is
            // allowed.
            if (type == null || accountId == null)
                throw new ArgumentException("Invalid arguments to get " + typeof(SubscriptionManagerFactory).Name +
                                            " instance");

            // The key has the form "<type full name>_id_<id>". Id-based and account-based
            // entries are kept apart, so one account reached both ways gets two factories. The key
            // also holds the type name, so changing the registered type starts new entries and
            // leaves the old ones cached.
            var key = type.FullName + "_id_" + accountId;

            SubscriptionManagerFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                    instance = Instances[key];
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(SubscriptionManagerFactory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...",
                    nameof(DoGetInstance));

                // Needs a public constructor taking exactly (string, string); the id is passed
                // first and the token second.
                var constructor = type.GetConstructor(new[] { typeof(string), typeof(string) });
                if (constructor != null)
                {
                    instance = (SubscriptionManagerFactory)constructor.Invoke(new object[] { accountId, accessToken });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(SubscriptionManagerFactory)).Info(
                    "Initializing " + typeof(DefaultSubscriptionManagerFactory).FullName + "...",
                    nameof(DoGetInstance));
                // Cached under the requested type's key just as a built instance would be.
                instance = new DefaultSubscriptionManagerFactory(accountId, accessToken);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                    Instances.Add(key, instance);
            }
            // The token is written on every call, including cache hits, so the cached factory for
            // an id always carries the token from the most recent call. Like the constructor, it
            // skips a null or blank token.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                // The private setter is reachable here because DoGetInstance is a member of the
                // base class, whatever the instance's runtime type.
                instance.AccountToken = accessToken;
            }

            return instance;
        }

        /// <summary>
        /// Returns null when the subclass hook throws, after logging the error, so callers must
        /// handle a null manager.
        /// </summary>
        public SubscriptionManager GetSubscriptionManager()
        {
            SubscriptionManager ret = null;
            try
            {
                ret = OnGetSubscriptionManager();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionManagerFactory)).Error(e.ToString(), nameof(GetSubscriptionManager));
            }
            return ret;
        }
    }

    /// <summary>
    /// Template for subscription queries. Each public method checks its arguments, calls the
    /// matching protected hook, and turns an exception into a logged error and a result with
    /// default fields. Synchronous and asynchronous methods go to separate hooks, so a subclass
    /// implements both sets.
    /// </summary>
    internal abstract class SubscriptionManager : IIdentifiable
    {
        /// <summary>
        /// Unknown is the zero value, so a result that was created with new and never filled, for
        /// example after a hook throws, reports Unknown.
        /// </summary>
        public enum GetAppInfoStatus
        {
            Unknown,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            ServerNotAvailable
        }

        public enum GetGroupAppListStatus
        {
            Unknown,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            ServerNotAvailable
        }

        public enum GetSubscriberListStatus
        {
            Unknown,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            ServerNotAvailable
        }

        /// <summary>
        /// The Description attribute holds each member's string form; Unknown is 0, so an unset
        /// TimeType reads as Unknown.
        /// </summary>
        public enum PeriodType
        {
            [Description("UNKNOWN")]
            Unknown = 0,
            [Description("month")]
            Month = 1,
            [Description("day")]
            Day = 2,
        }

        /// <summary>
        /// UnableToSelect sits before ServerNotAvailable, so ServerNotAvailable is 9 here but 8 in
        /// the other status enums. Convert between these enums by name, not by number.
        /// </summary>
        public enum SelectAppListStatus
        {
            Unknown,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            UnableToSelect,
            ServerNotAvailable
        }

        /// <summary>
        /// Zero is Unknown, the value of UserStatusV2 on a SubscriberInfo that was never filled.
        /// </summary>
        public enum SubscriptionUserStatusV2
        {
            [Description("UNKNOWN")]
            Unknown = 0,
            [Description("ACTIVE")]
            Active = 1,
            [Description("EXPIRED")]
            Expired = 2,
            [Description("FUTURE")]
            Future = 3,
            [Description("OVERDUE")]
            Overdue = 4,
            [Description("UNDER_RENEWAL")]
            UnderRenewal = 5,
            [Description("PAY_DECLINED")]
            PayDeclined = 6,
        }

        /// <summary>
        /// UseCache is the zero value, yet every overload that omits the sync type passes FullSync
        /// explicitly.
        /// </summary>
        public enum SyncType
        {
            UseCache,

            FullSync
        }

        /// <summary>
        /// Zero is Unknown, so a TransactionInfo with an unset Type reads as Unknown; the
        /// Description attribute carries each member's string form.
        /// </summary>
        public enum TransactionType
        {
            [Description("UNKNOWN")]
            Unknown = 0,
            [Description("RECURRING")]
            Recurring = 1,
            [Description("FREETRIAL")]
            FreeTrial = 2,
            [Description("PREPAID")]
            Prepaid = 3,
            [Description("REDEEM")]
            Redeem = 4,
        }

        /// <summary>
        /// When validation fails only Status is set, so the other fields are 0, null or false.
        /// </summary>
        public class GetAppInfoResult
        {
            public long CheckedTimeInMilli { get; set; }

            public long ChosenTimeInMilli { get; set; }

            public long EffectiveEndTimeInMilli { get; set; }

            public string GroupId { get; set; }

            public string PlanId { get; set; }

            public bool Selected { get; set; }

            public GetAppInfoStatus Status { get; set; }
        }

        public class GetGroupAppListResult
        {
            private int _groupAppListFromIndex;

            private int _groupAppListToIndex;

            private int _groupAppListTotalSize;

            public long CheckedTime { get; set; }

            /// <summary>
            /// Starts as an empty list, so a default or failed result never has a null list unless
            /// a hook assigns one.
            /// </summary>
            public List<string> GroupAppList { get; set; } = new List<string>();

            /// <summary>
            /// Negative values are dropped silently and the previous value is kept; e.g. setting 5
            /// then -1 leaves 5. The two index properties below follow the same rule.
            /// </summary>
            public int GroupAppListFromIndex
            {
                get => _groupAppListFromIndex;
                set
                {
                    if (value < 0)
                        return;
                    _groupAppListFromIndex = value;
                }
            }

            public int GroupAppListToIndex
            {
                get => _groupAppListToIndex;
                set
                {
                    if (value < 0)
                        return;
                    _groupAppListToIndex = value;
                }
            }

            public int GroupAppListTotalSize
            {
                get => _groupAppListTotalSize;
                set
                {
                    if (value < 0)
                        return;
                    _groupAppListTotalSize = value;
                }
            }

            public GetGroupAppListStatus Status { get; set; }
        }

        public class GetSubscriberListResult
        {
            public long CheckedTime { get; set; }

            public GetSubscriberListStatus Status { get; set; }

            public List<SubscriberInfo> SubscriberList { get; set; } =
                new List<SubscriberInfo>();
        }

        /// <summary>
        /// All four lists start empty, so an InvalidData result or one returned after an exception
        /// has no null lists.
        /// </summary>
        public class SelectAppListResult
        {
            public List<string> AppListInDuplicate { get; set; } = new List<string>();

            public List<string> AppListInFail { get; set; } = new List<string>();

            public List<string> AppListInSuccess { get; set; } = new List<string>();

            public List<string> AppListNotInPlan { get; set; } = new List<string>();

            public SelectAppListStatus Status { get; set; }
        }

        /// <summary>
        /// Supplies GroupId to the GetAppInfo and GetGroupAppList overloads and PlanId to
        /// SelectAppList.
        /// </summary>
        public class SubscriberInfo
        {
            public long CreateTimeInMilli { get; set; }

            public long ExpiryTimeInMilli { get; set; }

            public string GroupId { get; set; }

            public long NextChargeTimeInMilli { get; set; }

            public string PlanId { get; set; }

            public string ProductMetaId { get; set; }

            public SubscriptionUserStatusV2 UserStatusV2 { get; set; }

            public List<TransactionInfo> TransactionList { get; set; } =
                new List<TransactionInfo>();
        }

        public class TransactionInfo
        {
            public string NewPaymentId { get; set; }

            public int Index { get; set; }

            public string ProductMetaId { get; set; }

            public TransactionType Type { get; set; }

            public PeriodType TimeType { get; set; }

            public int TimeValue { get; set; }

            public long CreateTime { get; set; }

            public long DateEffectiveStart { get; set; }

            public long DateNextCharge { get; set; }
        }

        /// <summary>
        /// Hooks receive arguments the public methods have already checked: ids are non-blank, and
        /// the app id list is non-null and non-empty.
        /// </summary>
        protected abstract Task<GetAppInfoResult> OnGetAppInfoAsync(SyncType syncType, string groupId,
            string appId);

        protected abstract Task<GetGroupAppListResult> OnGetGroupAppListAsync(SyncType syncType, string groupId);

        protected abstract Task<GetSubscriberListResult> OnGetSubscriberListAsync(SyncType syncType);

        protected abstract Task<SelectAppListResult> OnSelectAppListAsync(string planId, List<string> appIdList);

        protected abstract GetAppInfoResult OnGetAppInfo(SyncType syncType, string groupId, string appId);

        protected abstract GetGroupAppListResult OnGetGroupAppList(SyncType syncType, string groupId);

        protected abstract GetSubscriberListResult OnGetSubscriberList(SyncType syncType);

        protected abstract SelectAppListResult OnSelectAppList(string planId, List<string> appIdList);

        /// <summary>
        /// Whatever these return becomes the SetAccount result, so a subclass may return itself or
        /// another manager.
        /// </summary>
        protected abstract SubscriptionManager OnSetAccount(Account account);

        protected abstract SubscriptionManager OnSetAccount(string accountId, string accountToken);

        protected abstract string OnGetGroupIdForPcvrAndAio();

        protected abstract string OnGetGroupIdForAioOnly();

        /// <summary>
        /// Defaults to FullSync and goes through the fully checked overload.
        /// </summary>
        public Task<GetAppInfoResult> GetAppInfoAsync(string groupId, string appId)
        {
            return GetAppInfoAsync(SyncType.FullSync, groupId, appId);
        }

        /// <summary>
        /// A null subscriber gives InvalidData. Otherwise the string overload checks its GroupId,
        /// so a blank GroupId also gives InvalidData, and the call uses FullSync.
        /// </summary>
        public async Task<GetAppInfoResult> GetAppInfoAsync(SubscriberInfo subscriber, string appId)
        {
            if (subscriber == null)
                return new GetAppInfoResult { Status = GetAppInfoStatus.InvalidData };
            return await GetAppInfoAsync(subscriber.GroupId, appId).ConfigureAwait(false);
        }

        public async Task<GetAppInfoResult> GetAppInfoAsync(SyncType syncType, SubscriberInfo subscriber, string appId)
        {
            if (subscriber == null)
                return new GetAppInfoResult { Status = GetAppInfoStatus.InvalidData };
            return await GetAppInfoAsync(syncType, subscriber.GroupId, appId).ConfigureAwait(false);
        }

        /// <summary>
        /// Central async path for app info; every other GetAppInfoAsync overload ends here.
        /// </summary>
        public async Task<GetAppInfoResult> GetAppInfoAsync(SyncType syncType, string groupId, string appId)
        {
            // Blank means null, empty or whitespace; e.g. appId " " returns InvalidData without
            // calling the hook.
            if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(groupId))
                return new GetAppInfoResult { Status = GetAppInfoStatus.InvalidData };

            // The caller gets this pre-built result if the hook throws: Status Unknown plus zeros
            // and nulls. A null returned by the hook replaces it and is passed through as is.
            var result = new GetAppInfoResult();
            try
            {
                // ConfigureAwait(false) resumes without the captured context, here and in each
                // other awaited call in this class.
                result = await OnGetAppInfoAsync(syncType, groupId, appId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionManager)).Error(e.ToString(), nameof(GetAppInfoAsync));
            }
            return result;
        }

        public Task<GetGroupAppListResult> GetGroupAppListAsync(string groupId)
        {
            return GetGroupAppListAsync(SyncType.FullSync, groupId);
        }

        public async Task<GetGroupAppListResult> GetGroupAppListAsync(SubscriberInfo subscriber)
        {
            if (subscriber == null)
                return new GetGroupAppListResult { Status = GetGroupAppListStatus.InvalidData };
            return await GetGroupAppListAsync(subscriber.GroupId).ConfigureAwait(false);
        }

        public async Task<GetGroupAppListResult> GetGroupAppListAsync(SyncType syncType, SubscriberInfo subscriber)
        {
            if (subscriber == null)
                return new GetGroupAppListResult { Status = GetGroupAppListStatus.InvalidData };
            return await GetGroupAppListAsync(syncType, subscriber.GroupId).ConfigureAwait(false);
        }

        /// <summary>
        /// Central async path for group app lists, with the same blank check and fallback as
        /// GetAppInfoAsync.
        /// </summary>
        public async Task<GetGroupAppListResult> GetGroupAppListAsync(SyncType syncType, string groupId)
        {
            if (string.IsNullOrWhiteSpace(groupId))
                return new GetGroupAppListResult { Status = GetGroupAppListStatus.InvalidData };

            var result = new GetGroupAppListResult();
            try
            {
                result = await OnGetGroupAppListAsync(syncType, groupId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionManager)).Error(e.ToString(), nameof(GetGroupAppListAsync));
            }
            return result;
        }

        public Task<GetSubscriberListResult> GetSubscriberListAsync()
        {
            return GetSubscriberListAsync(SyncType.FullSync);
        }

        /// <summary>
        /// Takes no ids, so there is nothing to check before the hook is called.
        /// </summary>
        public async Task<GetSubscriberListResult> GetSubscriberListAsync(SyncType syncType)
        {
            // On exception the caller gets Status Unknown and an empty SubscriberList.
            var result = new GetSubscriberListResult();
            try
            {
                result = await OnGetSubscriberListAsync(syncType).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionManager)).Error(e.ToString(), nameof(GetSubscriberListAsync));
            }
            return result;
        }

        public async Task<SelectAppListResult> SelectAppListAsync(string planId, List<string> appIdList)
        {
            // Rejects a blank plan id and a null or empty list. The entries themselves are not
            // checked, so a list holding only "" reaches the hook.
            if (string.IsNullOrWhiteSpace(planId) || appIdList == null || appIdList.Count <= 0)
                return new SelectAppListResult { Status = SelectAppListStatus.InvalidData };

            var result = new SelectAppListResult();
            try
            {
                result = await OnSelectAppListAsync(planId, appIdList).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionManager)).Error(e.ToString(), nameof(SelectAppListAsync));
            }
            return result;
        }

        /// <summary>
        /// Uses the subscriber's PlanId, not its GroupId.
        /// </summary>
        public async Task<SelectAppListResult> SelectAppListAsync(SubscriberInfo subscriber, List<string> appIdList)
        {
            if (subscriber == null)
                return new SelectAppListResult { Status = SelectAppListStatus.InvalidData };
            return await SelectAppListAsync(subscriber.PlanId, appIdList).ConfigureAwait(false);
        }

        public GetAppInfoResult GetAppInfo(string groupId, string appId)
        {
            return GetAppInfo(SyncType.FullSync, groupId, appId);
        }

        public GetAppInfoResult GetAppInfo(SubscriberInfo subscriber, string appId)
        {
            if (subscriber == null)
                return new GetAppInfoResult { Status = GetAppInfoStatus.InvalidData };
            return GetAppInfo(subscriber.GroupId, appId);
        }

        public GetAppInfoResult GetAppInfo(SyncType syncType, SubscriberInfo subscriber, string appId)
        {
            if (subscriber == null)
                return new GetAppInfoResult { Status = GetAppInfoStatus.InvalidData };
            return GetAppInfo(syncType, subscriber.GroupId, appId);
        }

        /// <summary>
        /// Synchronous twin of the async overload with the same checks and fallback; it calls
        /// OnGetAppInfo, not the async hook.
        /// </summary>
        public GetAppInfoResult GetAppInfo(SyncType syncType, string groupId, string appId)
        {
            if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(groupId))
                return new GetAppInfoResult { Status = GetAppInfoStatus.InvalidData };

            var result = new GetAppInfoResult();
            try
            {
                result = OnGetAppInfo(syncType, groupId, appId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionManager)).Error(e.ToString(), nameof(GetAppInfo));
            }
            return result;
        }

        public GetGroupAppListResult GetGroupAppList(string groupId)
        {
            return GetGroupAppList(SyncType.FullSync, groupId);
        }

        public GetGroupAppListResult GetGroupAppList(SubscriberInfo subscriber)
        {
            if (subscriber == null)
                return new GetGroupAppListResult { Status = GetGroupAppListStatus.InvalidData };
            return GetGroupAppList(subscriber.GroupId);
        }

        public GetGroupAppListResult GetGroupAppList(SyncType syncType, SubscriberInfo subscriber)
        {
            if (subscriber == null)
                return new GetGroupAppListResult { Status = GetGroupAppListStatus.InvalidData };
            return GetGroupAppList(syncType, subscriber.GroupId);
        }

        /// <summary>
        /// Synchronous counterpart of GetGroupAppListAsync; it calls OnGetGroupAppList.
        /// </summary>
        public GetGroupAppListResult GetGroupAppList(SyncType syncType, string groupId)
        {
            if (string.IsNullOrWhiteSpace(groupId))
                return new GetGroupAppListResult { Status = GetGroupAppListStatus.InvalidData };

            var result = new GetGroupAppListResult();
            try
            {
                result = OnGetGroupAppList(syncType, groupId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionManager)).Error(e.ToString(), nameof(GetGroupAppList));
            }
            return result;
        }

        public GetSubscriberListResult GetSubscriberList()
        {
            return GetSubscriberList(SyncType.FullSync);
        }

        /// <summary>
        /// Synchronous counterpart of GetSubscriberListAsync; on exception it returns Status
        /// Unknown with an empty list.
        /// </summary>
        public GetSubscriberListResult GetSubscriberList(SyncType syncType)
        {
            var result = new GetSubscriberListResult();
            try
            {
                result = OnGetSubscriberList(syncType);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionManager)).Error(e.ToString(), nameof(GetSubscriberList));
            }
            return result;
        }

        /// <summary>
        /// Same argument rules as SelectAppListAsync; it calls the synchronous hook.
        /// </summary>
        public SelectAppListResult SelectAppList(string planId, List<string> appIdList)
        {
            if (string.IsNullOrWhiteSpace(planId) || appIdList == null || appIdList.Count <= 0)
                return new SelectAppListResult { Status = SelectAppListStatus.InvalidData };

            var result = new SelectAppListResult();
            try
            {
                result = OnSelectAppList(planId, appIdList);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionManager)).Error(e.ToString(), nameof(SelectAppList));
            }
            return result;
        }

        public SelectAppListResult SelectAppList(SubscriberInfo subscriber, List<string> appIdList)
        {
            if (subscriber == null)
                return new SelectAppListResult { Status = SelectAppListStatus.InvalidData };
            return SelectAppList(subscriber.PlanId, appIdList);
        }

        /// <summary>
        /// A null account returns this unchanged without calling the hook. If the hook throws, this
        /// is returned as well, so the return value is this both when no switch was attempted and
        /// when it failed.
        /// </summary>
        public IIdentifiable SetAccount(Account account)
        {
            if (account == null)
            {
                return this;
            }

            var ret = this;
            try
            {
                ret = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionManager)).Error(e.ToString(), nameof(SetAccount));
            }
            return ret;
        }

        /// <summary>
        /// Both values must be non-blank, which is stricter than the factory constructor, where
        /// each value is accepted or skipped on its own.
        /// </summary>
        public IIdentifiable SetAccount(string accountId, string accountToken)
        {
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            var ret = this;
            try
            {
                ret = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionManager)).Error(e.ToString(), nameof(SetAccount));
            }
            return ret;
        }

        /// <summary>
        /// Unlike the other public methods there is no try/catch, so an exception from the hook
        /// reaches the caller; the same holds for GetGroupIdForAioOnly.
        /// </summary>
        public string GetGroupIdForPcvrAndAio()
        {
            return OnGetGroupIdForPcvrAndAio();
        }

        public string GetGroupIdForAioOnly()
        {
            return OnGetGroupIdForAioOnly();
        }
    }
}
