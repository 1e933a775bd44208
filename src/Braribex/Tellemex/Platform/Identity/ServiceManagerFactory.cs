/*
 * Builds and caches service manager factories per account, keyed by the factory type plus either
 * an Account's id or a plain account id. Each lookup checks a lock-guarded static dictionary,
 * otherwise invokes the type's matching public constructor by reflection, and uses
 * DefaultServiceManagerFactory when no such constructor exists. Any exception in the lookup yields
 * a fresh, uncached default instead. The type comes from Register for the non-generic overloads or
 * from the type argument for the generic ones, and the proxy overloads choose between the two key
 * forms. Built factories hand out typed managers through GetServiceManager, which forwards to an
 * abstract hook.
 */
using System;
using System.Collections.Generic;

using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Identity
{
    internal abstract class ServiceManagerFactory
    {
        /// <summary>
        /// Null or blank arguments leave AccountId and AccountToken at their empty-string defaults,
        /// and AccountIdentity stays null on this path.
        /// </summary>
        protected ServiceManagerFactory(string accountId, string accountToken)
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

        /// <summary>
        /// A null account leaves AccountIdentity null, and AccountId and AccountToken stay empty on
        /// this path.
        /// </summary>
        protected ServiceManagerFactory(Account accountIdentity)
        {
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        /// <summary>
        /// This affects only the non-generic GetInstance overloads; the generic ones always build
        /// their type argument.
        /// </summary>
        public static void Register<T>() where T : ServiceManagerFactory
        {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(ServiceManagerFactory)).Info($"Registered default {nameof(ServiceManagerFactory)} type to {_defaultType}", "Register");
        }

        /// <summary>
        /// A null account or any error during lookup or construction lands in the catch, which
        /// returns a new DefaultServiceManagerFactory built from the same argument and not cached.
        /// </summary>
        public static ServiceManagerFactory GetInstance(Account account)
        {
            try
            {
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception exp)
            {
                Logger.GetInstance(typeof(ServiceManagerFactory)).Fatal($"Instance initialization error: {exp}", "GetInstance");
                Logger.GetInstance(typeof(ServiceManagerFactory))
                    .Info("Initializing " + typeof(DefaultServiceManagerFactory).FullName + " ...", "GetInstance");
                return new DefaultServiceManagerFactory(account);
            }
        }

        /// <summary>
        /// A null accountId throws inside DoGetInstance and ends here with an uncached
        /// DefaultServiceManagerFactory, while a null or blank token alone does not fail.
        /// </summary>
        public static ServiceManagerFactory GetInstance(string accountId, string accessToken)
        {
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception exp)
            {
                Logger.GetInstance(typeof(ServiceManagerFactory)).Fatal($"Instance initialization error: {exp}", "GetInstance");
                Logger.GetInstance(typeof(ServiceManagerFactory))
                    .Info("Initializing " + typeof(DefaultServiceManagerFactory).FullName + " ...", "GetInstance");
                return new DefaultServiceManagerFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// The proxy's Account is preferred, so the result is cached under the account key. Only
        /// when the proxy is null or returns no account does it fall back to id and token, and a
        /// null proxy passes null for both, which ends in the uncached default.
        /// </summary>
        internal static ServiceManagerFactory GetInstance(AccountProxy accountProxy)
        {
            var account = accountProxy?.GetAccount();
            if (account == null)
            {
                return GetInstance(accountProxy?.GetId(), accountProxy?.GetAccessToken());
            }
            return GetInstance(account);
        }

        public static ServiceManagerFactory GetInstance<T>(Account account) where T : ServiceManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception exp)
            {
                Logger.GetInstance(typeof(ServiceManagerFactory)).Fatal($"Instance initialization error: {exp}", "GetInstance");
                Logger.GetInstance(typeof(ServiceManagerFactory))
                    .Info("Initializing " + typeof(DefaultServiceManagerFactory).FullName + " ...", "GetInstance");
                return new DefaultServiceManagerFactory(account);
            }
        }

        public static ServiceManagerFactory GetInstance<T>(string accountId, string accessToken) where T : ServiceManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception exp)
            {
                Logger.GetInstance(typeof(ServiceManagerFactory)).Fatal($"Instance initialization error: {exp}", "GetInstance");
                Logger.GetInstance(typeof(ServiceManagerFactory))
                    .Info("Initializing " + typeof(DefaultServiceManagerFactory).FullName + " ...", "GetInstance");
                return new DefaultServiceManagerFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// This makes the same choice between Account and id as the non-generic proxy overload,
        /// with T fixed as the type to build.
        /// </summary>
        internal static ServiceManagerFactory GetInstance<T>(AccountProxy accountProxy) where T : ServiceManagerFactory
        {
            var account = accountProxy?.GetAccount();
            if (account == null)
            {
                return GetInstance<T>(accountProxy?.GetId(), accountProxy?.GetAccessToken());
            }
            return GetInstance<T>(account);
        }

        private static ServiceManagerFactory DoGetInstance(Type type, Account account)
        {
            if (account == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(ServiceManagerFactory).Name + " instance");
            }

            // Account-based and id-based lookups use different key markers. For a type A.B and id
            // 42 the keys are "A.B_account_42" and "A.B_id_42", so the two paths cache separate
            // instances for the same account.
            var instanceKey = type.FullName + "_account_" + account.GetId();
            ServiceManagerFactory instance = null;
            lock (InstancesLock)
            {
                Instances.TryGetValue(instanceKey, out instance);
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(ServiceManagerFactory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...", "DoGetInstance");
                // Only a public constructor taking exactly one Account is found. The abstract base
                // has only protected constructors, so while it is the default type this returns
                // null and a DefaultServiceManagerFactory is cached under the base type's key.
                var constructor = type.GetConstructor(new[] { typeof(Account) });
                if (constructor != null)
                {
                    instance = (ServiceManagerFactory)constructor.Invoke(new object[] { account });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(ServiceManagerFactory)).Info("Initializing " + typeof(DefaultServiceManagerFactory).FullName + " ...", "DoGetInstance");
                instance = new DefaultServiceManagerFactory(account);
            }

            // An existing entry is never replaced; a caller that loses the race gets the cached one.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(instanceKey))
                {
                    Instances.Add(instanceKey, instance);
                }
                else
                {
                    instance = Instances[instanceKey];
                }
            }

            return instance;
        }

        private static ServiceManagerFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            // A null accessToken passes this check and reaches the constructor as null; only a
            // null type or a null accountId is rejected.
            if (type == null || accountId == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(ServiceManagerFactory).Name + " instance");
            }

            var instanceKey = type.FullName + "_id_" + accountId;
            ServiceManagerFactory instance = null;
            lock (InstancesLock)
            {
                Instances.TryGetValue(instanceKey, out instance);
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(ServiceManagerFactory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + " ...", "DoGetInstance");

                // This needs a public constructor with exactly two string parameters; otherwise
                // the default factory is built and cached under this id key.
                var constructor = type.GetConstructor(new[] { typeof(string), typeof(string) });
                if (constructor != null)
                {
                    instance = (ServiceManagerFactory)constructor.Invoke(new object[] { accountId, accessToken });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(ServiceManagerFactory)).Info("Initializing " + typeof(DefaultServiceManagerFactory).FullName + " ...", "DoGetInstance");
                instance = new DefaultServiceManagerFactory(accountId, accessToken);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(instanceKey))
                {
                    Instances.Add(instanceKey, instance);
                }
                else
                {
                    instance = Instances[instanceKey];
                }
            }
            // This runs for cached instances too, so the latest token always wins. Like the
            // constructor, it skips a null or blank token.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                instance.AccountToken = accessToken;
            }

            return instance;
        }

        /// <summary>
        /// Both key formats share this dictionary, and this class adds entries but never removes
        /// them.
        /// </summary>
        private static Dictionary<string, ServiceManagerFactory> Instances { get; } = new Dictionary<string, ServiceManagerFactory>();

        private static readonly object InstancesLock = new object();

        /// <summary>
        /// The abstract base itself is the starting default, so until Register is called the
        /// non-generic lookups resolve to DefaultServiceManagerFactory.
        /// </summary>
        private static Type _defaultType = typeof(ServiceManagerFactory);

        /// <summary>
        /// Errors from the subclass hook are logged and swallowed, so callers get default(T), which
        /// is null for a reference type, both when the hook fails and when it returns nothing.
        /// </summary>
        public T GetServiceManager<T>() where T : IIdentifiable
        {
            var returnValue = default(T);
            try
            {
                returnValue = OnGetServiceManager<T>();
            }
            catch (Exception exp)
            {
                Logger.GetInstance(typeof(ServiceManagerFactory)).Error(exp.ToString(), "GetServiceManager");
            }
            return returnValue;
        }

        protected abstract T OnGetServiceManager<T>() where T : IIdentifiable;

        /// <summary>
        /// Only the Account constructor sets this, so it is null for factories created from id and
        /// token.
        /// </summary>
        protected Account AccountIdentity { get; }
        protected string AccountId { get; } = string.Empty;
        /// <summary>
        /// The private setter lets the static DoGetInstance refresh the token on a cached instance,
        /// while subclasses can only read it.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;

        public class CustomHeaderKey
        {
            public const string UsoppAccountId = "X-BRARIBEX-Usopp-Account-Id";

            public const string UsoppMachineId = "X-BRARIBEX-Usopp-Machine-Id";

            public const string UsoppClientId = "X-BRARIBEX-Usopp-Client-Id";

            public const string UsoppOsType = "X-BRARIBEX-Usopp-OS-Type";

            public const string UsoppCustomKey = "X-BRARIBEX-Usopp-Custom-Key";
        }

        public interface IIdentifiable
        {
            /// <summary>
            /// Both overloads return the IIdentifiable, so calls can be chained.
            /// </summary>
            IIdentifiable SetAccount(Account account);
            IIdentifiable SetAccount(string accountId, string accountToken);
        }

        /// <summary>
        /// Unknown is the first member with value 0, so an unset ResultStatus reads as Unknown
        /// rather than Ok.
        /// </summary>
        public enum ResultStatus
        {
            Unknown,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            InsufficientPermission,
            NotAvailable
        }

        /// <summary>
        /// Each value is fixed explicitly, so reordering the members keeps their numbers, and
        /// UseCache, being 0, is the default of an unset field.
        /// </summary>
        public enum SyncType
        {
            UseCache = 0,

            FullSync = 1,

            DiffSync = 2,

            Async = 3,

            Cache = 4,

            FromCache = 5,

            PrefOnly = 6,

            AsAvailable = 7
        }
    }
}
