/*
 * Keeps a static cache of SubscriptionDispatcherFactory objects, keyed by factory type and
 * account, and has each factory create a SubscriptionDispatcher through an abstract hook. The
 * GetInstance overloads choose the registered default type or T and route by argument kind: an
 * Account goes to one DoGetInstance overload, an id and token go to the other. On a cache miss,
 * DoGetInstance builds the factory by reflection, falls back to
 * DefaultSubscriptionDispatcherFactory when no matching public constructor is found, and stores
 * the result. Any exception is caught in GetInstance, logged as Fatal, and answered with a new
 * default factory that stays out of the cache. The id path also overwrites a non-blank token on
 * the instance it returns.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// DoGetInstance can build a subclass only through a public constructor with an Account
    /// parameter or with two string parameters. A subclass lacking one is replaced by the default
    /// factory.
    /// </summary>
    [Obsolete("This class is obsoleted. Please use ServiceManagerFactory")]
    abstract internal class SubscriptionDispatcherFactory
    {
        // <summary>
        // Get new SubscriptionDispatcherFactory instance by account
        // </summary>
        // <param name="account">Account</param>
        // <returns>SubscriptionDispatcherFactory</returns>
        public static SubscriptionDispatcherFactory GetInstance(Account account)
        {
            // DoGetInstance throws ArgumentException for a null account, so this catch returns a
            // default factory built with null. That factory is not cached.
            try
            {
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionDispatcherFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(SubscriptionDispatcherFactory)).Info("Initializing " + typeof(DefaultSubscriptionDispatcherFactory).FullName + "...", "GetInstance");
                return new DefaultSubscriptionDispatcherFactory(account);
            }
        }

        // <summary>
        // Get new SubscriptionDispatcherFactory instance by account
        // </summary>
        // <param name="accountId">Account id</param>
        // <param name="accessToken">Account token</param>
        // <returns>SubscriptionDispatcherFactory</returns>
        public static SubscriptionDispatcherFactory GetInstance(string accountId, string accessToken)
        {
            // A null accountId reaches this catch and gets an uncached default factory. An empty
            // or whitespace id passes through and is cached under its own key.
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionDispatcherFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(SubscriptionDispatcherFactory)).Info("Initializing " + typeof(DefaultSubscriptionDispatcherFactory).FullName + "...", "GetInstance");
                return new DefaultSubscriptionDispatcherFactory(accountId, accessToken);
            }
        }

        // <summary>
        // Get new SubscriptionDispatcherFactory instance by account
        // </summary>
        // <param name="accountProxy">AccountProxy</param>
        // <returns>SubscriptionDispatcherFactory</returns>
        internal static SubscriptionDispatcherFactory GetInstance(AccountProxy accountProxy)
        {
            // When the proxy has no Account, its id and token are used instead. For a null proxy
            // both are null, so the call ends in the catch of GetInstance(string, string) with an
            // uncached default factory.
            Account account = accountProxy?.GetAccount();
            if (account == null)
            {
                return GetInstance(accountProxy?.GetId(), accountProxy?.GetAccessToken());
            }
            else
            {
                return GetInstance(account);
            }
        }

        // <summary>
        // Get new SubscriptionDispatcherFactory instance by account
        // </summary>
        // <param name="account">Account</param>
        // <returns>SubscriptionDispatcherFactory</returns>
        public static SubscriptionDispatcherFactory GetInstance<T>(Account account) where T : SubscriptionDispatcherFactory
        {
            // Same flow as the non-generic overload, but T replaces the registered default in both
            // the key and the constructor lookup.
            try
            {
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionDispatcherFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(SubscriptionDispatcherFactory)).Info("Initializing " + typeof(DefaultSubscriptionDispatcherFactory).FullName + "...", "GetInstance");
                return new DefaultSubscriptionDispatcherFactory(account);
            }
        }

        // <summary>
        // Get new SubscriptionDispatcherFactory instance by account
        // </summary>
        // <param name="accountId">Account id</param>
        // <param name="accessToken">Account token</param>
        // <returns>SubscriptionDispatcherFactory</returns>
        public static SubscriptionDispatcherFactory GetInstance<T>(string accountId, string accessToken) where T : SubscriptionDispatcherFactory
        {
            // Uses T instead of the registered default type, so a factory cached under the default
            // type's key is not returned here.
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionDispatcherFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(SubscriptionDispatcherFactory)).Info("Initializing " + typeof(DefaultSubscriptionDispatcherFactory).FullName + "...", "GetInstance");
                return new DefaultSubscriptionDispatcherFactory(accountId, accessToken);
            }
        }

        // <summary>
        // Get new SubscriptionDispatcherFactory instance by account
        // </summary>
        // <param name="accountProxy">AccountProxy</param>
        // <returns>SubscriptionDispatcherFactory</returns>
        internal static SubscriptionDispatcherFactory GetInstance<T>(AccountProxy accountProxy) where T : SubscriptionDispatcherFactory
        {
            // Routes exactly like the non-generic proxy overload while keeping T on both branches.
            Account account = accountProxy?.GetAccount();
            if (account == null)
            {
                return GetInstance<T>(accountProxy?.GetId(), accountProxy?.GetAccessToken());
            }
            else
            {
                return GetInstance<T>(account);
            }
        }

        /// <summary>
        /// The null check comes before any key is built, so a null account never touches the cache.
        /// </summary>
        private static SubscriptionDispatcherFactory DoGetInstance(Type type, Account account)
        {
            if (account == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(SubscriptionDispatcherFactory).Name + " instance");
            }

            // The key is the type's full name, then "_account_", then the id. The id path
            // uses "_id_" instead, so one account reached both ways has two cached factories.
            // Different types never share a key.
            string key = type.FullName + "_account_" + account.GetId();
            SubscriptionDispatcherFactory instance = null;
            // Only the lookup is done under the lock; the reflective construction that may follow
            // runs outside it.
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(SubscriptionDispatcherFactory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...", "DoGetInstance");
                // GetConstructor returns null when no public (Account) constructor exists, and the
                // fallback below takes over. An exception thrown by the constructor reaches the
                // caller wrapped in TargetInvocationException.
                var ctor = type.GetConstructor(new Type[] { typeof(Account) });
                if (ctor != null)
                {
                    instance = (SubscriptionDispatcherFactory)ctor.Invoke(new object[] { account });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(SubscriptionDispatcherFactory)).Info("Initializing " + typeof(DefaultSubscriptionDispatcherFactory).FullName + "...", "DoGetInstance");
                // This default factory is cached under the requested type's key, so reflection is
                // not retried for that type and account.
                instance = new DefaultSubscriptionDispatcherFactory(account);
            }

            lock (InstancesLock)
            {
                // The key is checked again because it may have been added since the first lookup.
                // When it is already there, the stored entry stays unchanged.
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            return instance;
        }

        private static SubscriptionDispatcherFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            // Only null is rejected here. An empty id still builds a key such as "N_id_" for type
            // full name N.
            if (type == null || accountId == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(SubscriptionDispatcherFactory).Name + " instance");
            }

            // Example: type full name N and id "abc" give the key "N_id_abc".
            string key = type.FullName + "_id_" + accountId;
            SubscriptionDispatcherFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(SubscriptionDispatcherFactory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...", "DoGetInstance");
                // Looks for a public (string, string) constructor and passes the id first, then
                // the token.
                var ctor = type.GetConstructor(new Type[] { typeof(string), typeof(string) });
                if (ctor != null)
                {
                    instance = (SubscriptionDispatcherFactory)ctor.Invoke(new object[] { accountId, accessToken });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(SubscriptionDispatcherFactory)).Info("Initializing " + typeof(DefaultSubscriptionDispatcherFactory).FullName + "...", "DoGetInstance");
                instance = new DefaultSubscriptionDispatcherFactory(accountId, accessToken);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            // This is applied to cached instances as well, so the last caller sets the token seen
            // by every holder of this factory. A null or blank token is skipped, as in the
            // constructor. The Account path leaves the token alone.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                instance.AccountToken = accessToken;
            }

            return instance;
        }

        // <summary>
        // Register your SubscriptionDispatcherFactory
        // </summary>
        public static void Register<T>() where T : SubscriptionDispatcherFactory
        {
            // Only later non-generic GetInstance calls pick up the new type. Entries cached under
            // the previous type's key are kept but are no longer reached by those calls.
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(SubscriptionDispatcherFactory)).Info("Registered default " + typeof(SubscriptionDispatcherFactory).Name + " type to " + _defaultType, "Register");
        }

        // <summary>
        // Get SubscriptionDispatcher instance
        // </summary>
        // <returns>SubscriptionDispatcher instance</returns>
        public SubscriptionDispatcher GetSubscriptionDispatcher()
        {
            // A null return means the hook threw, and the exception has been logged as Error;
            // callers must check for null.
            SubscriptionDispatcher dispatcher = null;
            try
            {
                dispatcher = OnGetSubscriptionDispatcher();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionDispatcherFactory)).Error(e.ToString(), "GetSubscriptionDispatcher");
            }
            return dispatcher;
        }

        /// <summary>
        /// Blank arguments leave AccountId and AccountToken at string.Empty, never null, and
        /// AccountIdentity stays null on this path.
        /// </summary>
        protected SubscriptionDispatcherFactory(string accountId, string accountToken)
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
        /// Factories built this way keep AccountId and AccountToken empty, so their identity comes
        /// only from AccountIdentity.
        /// </summary>
        protected SubscriptionDispatcherFactory(Account accountIdentity)
        {
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        protected abstract SubscriptionDispatcher OnGetSubscriptionDispatcher();

        protected Account AccountIdentity { get; }
        protected string AccountId { get; } = string.Empty;
        /// <summary>
        /// The private setter lets the static DoGetInstance replace the token of a cached instance.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;

        /// <summary>
        /// Shared by all subclasses, and keys differ by type name. Nothing in this class removes an
        /// entry, so a cached factory persists as long as this static field.
        /// </summary>
        private static Dictionary<string, SubscriptionDispatcherFactory> Instances { get; } = new Dictionary<string, SubscriptionDispatcherFactory>();
        /// <summary>
        /// Every read and write of Instances happens under this lock.
        /// </summary>
        private static readonly object InstancesLock = new object();
        /// <summary>
        /// DefaultSubscriptionDispatcherFactory until Register changes it.
        /// </summary>
        private static Type _defaultType = typeof(DefaultSubscriptionDispatcherFactory);
    }
}
