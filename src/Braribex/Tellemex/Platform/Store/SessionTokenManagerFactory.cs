/*
 * Caches SessionTokenManagerFactory objects, one per factory type and account, and lets each
 * cached factory produce a SessionTokenManager through an abstract hook. Every public GetInstance
 * overload picks a type, either the registered default or T, and passes it to one of the two
 * DoGetInstance methods. Those look up a string key in the static Instances dictionary. On a miss
 * they build the factory by reflection, use DefaultSessionTokenManagerFactory when no matching
 * public constructor exists, and store the result. An exception anywhere in that path is caught in
 * GetInstance, logged as Fatal, and answered with a new default factory that is not cached.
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
    /// A subclass needs a public constructor taking an Account, or taking two strings, for
    /// DoGetInstance to build it. Type.GetConstructor with a type array matches only public
    /// instance constructors, so a subclass with only protected constructors gets the default
    /// factory instead.
    /// </summary>
    abstract internal class SessionTokenManagerFactory
    {
        // <summary>
        // Get new SessionTokenManagerFactory instance by account
        // </summary>
        // <param name="account">Account</param>
        // <returns>SessionTokenManagerFactory</returns>
        public static SessionTokenManagerFactory GetInstance(Account account)
        {
            // A null account makes DoGetInstance throw ArgumentException, so this catch also
            // covers that case. It returns a default factory built with the null account, and that
            // factory never enters the cache.
            try
            {
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SessionTokenManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(SessionTokenManagerFactory)).Info("Initializing " + typeof(DefaultSessionTokenManagerFactory).FullName + "...", "GetInstance");
                return new DefaultSessionTokenManagerFactory(account);
            }
        }

        // <summary>
        // Get new SessionTokenManagerFactory instance by account
        // </summary>
        // <param name="accountId">Account id</param>
        // <param name="accessToken">Account token</param>
        // <returns>SessionTokenManagerFactory</returns>
        public static SessionTokenManagerFactory GetInstance(string accountId, string accessToken)
        {
            // Only a null accountId makes DoGetInstance throw and land in this catch. An empty or
            // blank id is accepted and gets its own cache entry.
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SessionTokenManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(SessionTokenManagerFactory)).Info("Initializing " + typeof(DefaultSessionTokenManagerFactory).FullName + "...", "GetInstance");
                return new DefaultSessionTokenManagerFactory(accountId, accessToken);
            }
        }

        // <summary>
        // Get new SessionTokenManagerFactory instance by account
        // </summary>
        // <param name="accountProxy">AccountProxy</param>
        // <returns>SessionTokenManagerFactory</returns>
        internal static SessionTokenManagerFactory GetInstance(AccountProxy accountProxy)
        {
            // The proxy's Account wins when it has one; otherwise its id and token go to the
            // string overload. A null proxy passes a null id and token, which ends in the catch of
            // GetInstance(string, string) and an uncached default factory.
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
        // Get new SessionTokenManagerFactory instance by account
        // </summary>
        // <param name="account">Account</param>
        // <returns>SessionTokenManagerFactory</returns>
        public static SessionTokenManagerFactory GetInstance<T>(Account account) where T : SessionTokenManagerFactory
        {
            // Works like the non-generic overload, except that T replaces the registered default
            // type. The cache key and the constructor lookup therefore follow T.
            try
            {
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SessionTokenManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(SessionTokenManagerFactory)).Info("Initializing " + typeof(DefaultSessionTokenManagerFactory).FullName + "...", "GetInstance");
                return new DefaultSessionTokenManagerFactory(account);
            }
        }

        // <summary>
        // Get new SessionTokenManagerFactory instance by account
        // </summary>
        // <param name="accountId">Account id</param>
        // <param name="accessToken">Account token</param>
        // <returns>SessionTokenManagerFactory</returns>
        public static SessionTokenManagerFactory GetInstance<T>(string accountId, string accessToken) where T : SessionTokenManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SessionTokenManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(SessionTokenManagerFactory)).Info("Initializing " + typeof(DefaultSessionTokenManagerFactory).FullName + "...", "GetInstance");
                return new DefaultSessionTokenManagerFactory(accountId, accessToken);
            }
        }

        // <summary>
        // Get new SessionTokenManagerFactory instance by account
        // </summary>
        // <param name="accountProxy">AccountProxy</param>
        // <returns>SessionTokenManagerFactory</returns>
        internal static SessionTokenManagerFactory GetInstance<T>(AccountProxy accountProxy) where T : SessionTokenManagerFactory
        {
            // Same routing as the non-generic proxy overload, but T is kept on both branches.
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
        /// Example: a type whose full name is N and an account whose GetId() returns 42 give the
        /// key "N_account_42". The key uses the raw id, while the log line below masks it.
        /// </summary>
        private static SessionTokenManagerFactory DoGetInstance(Type type, Account account)
        {
            if (account == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(SessionTokenManagerFactory).Name + " instance");
            }

            // A null id from GetId() concatenates as an empty string, so it gives a key ending in
            // "_account_".
            string key = type.FullName + "_account_" + account.GetId();
            SessionTokenManagerFactory instance = null;
            // The lock guards only the lookup. Construction runs outside it, which is why the add
            // further down checks the key again.
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(SessionTokenManagerFactory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...", "DoGetInstance");
                // A null result here means no public (Account) constructor exists, and the
                // fallback below handles it. An exception thrown inside the constructor arrives
                // wrapped in TargetInvocationException and reaches the caller's catch.
                var ctor = type.GetConstructor(new Type[] { typeof(Account) });
                if (ctor != null)
                {
                    instance = (SessionTokenManagerFactory)ctor.Invoke(new object[] { account });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(SessionTokenManagerFactory)).Info("Initializing " + typeof(DefaultSessionTokenManagerFactory).FullName + "...", "DoGetInstance");
                // The fallback is stored under the requested type's key. Later calls for the same
                // type and account then receive this default factory without trying reflection
                // again.
                instance = new DefaultSessionTokenManagerFactory(account);
            }

            lock (InstancesLock)
            {
                // Only the first instance stored under a key stays in the cache; the add is
                // skipped when the key is already present.
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            return instance;
        }

        private static SessionTokenManagerFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            // Only a null id is rejected here. An empty id yields a key ending in "_id_", and the
            // constructor leaves AccountId as string.Empty.
            if (type == null || accountId == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(SessionTokenManagerFactory).Name + " instance");
            }

            // Example: type full name N with id "abc" gives "N_id_abc". This cannot collide with
            // the "_account_" key that the Account overload builds for the same account.
            string key = type.FullName + "_id_" + accountId;
            SessionTokenManagerFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(SessionTokenManagerFactory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...", "DoGetInstance");
                // The lookup asks for a public constructor taking (string, string), and the id and
                // token are passed in that order.
                var ctor = type.GetConstructor(new Type[] { typeof(string), typeof(string) });
                if (ctor != null)
                {
                    instance = (SessionTokenManagerFactory)ctor.Invoke(new object[] { accountId, accessToken });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(SessionTokenManagerFactory)).Info("Initializing " + typeof(DefaultSessionTokenManagerFactory).FullName + "...", "DoGetInstance");
                instance = new DefaultSessionTokenManagerFactory(accountId, accessToken);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            // This runs on cached instances too, so the most recent caller's token replaces the
            // stored one for everyone sharing this factory. Like the constructor, this
            // assignment skips null or whitespace tokens. The Account path never touches
            // the token.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                instance.AccountToken = accessToken;
            }

            return instance;
        }

        // <summary>
        // Register your SessionTokenManagerFactory
        // </summary>
        public static void Register<T>() where T : SessionTokenManagerFactory
        {
            // Only later non-generic GetInstance calls read the new type. Factories already cached
            // under the old type's key stay in Instances, but those calls no longer reach them
            // because every key starts with the type name.
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(SessionTokenManagerFactory)).Info("Registered default " + typeof(SessionTokenManagerFactory).Name + " type to " + _defaultType, "Register");
        }

        // <summary>
        // Get SessionTokenManager instance
        // </summary>
        // <returns>SessionTokenManager instance</returns>
        public SessionTokenManager GetSessionTokenManager()
        {
            // Returns null when the hook throws, after logging the exception as Error, so callers
            // must handle a null manager.
            SessionTokenManager manager = null;
            try
            {
                manager = OnGetSessionTokenManager();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SessionTokenManagerFactory)).Error(e.ToString(), "GetSessionTokenManager");
            }
            return manager;
        }

        /// <summary>
        /// AccountId and AccountToken start as string.Empty and change only for non-blank values,
        /// so they are never null. AccountIdentity stays null on this path.
        /// </summary>
        protected SessionTokenManagerFactory(string accountId, string accountToken)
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
        /// This path leaves AccountId and AccountToken empty, so subclasses built from an Account
        /// must read identity from AccountIdentity.
        /// </summary>
        protected SessionTokenManagerFactory(Account accountIdentity)
        {
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        /// <summary>
        /// Called on every GetSessionTokenManager call; any exception it throws is logged there and
        /// turned into null.
        /// </summary>
        protected abstract SessionTokenManager OnGetSessionTokenManager();

        protected Account AccountIdentity { get; }
        protected string AccountId { get; } = string.Empty;
        /// <summary>
        /// The private setter exists so that the static DoGetInstance can overwrite the token on a
        /// cached instance.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;

        /// <summary>
        /// One dictionary is shared by every subclass, and keys are told apart by type name.
        /// Nothing in this class removes entries, so a cached factory lives as long as this static
        /// field.
        /// </summary>
        private static Dictionary<string, SessionTokenManagerFactory> Instances { get; } = new Dictionary<string, SessionTokenManagerFactory>();
        /// <summary>
        /// Serializes every read and write of Instances across threads.
        /// </summary>
        private static readonly object InstancesLock = new object();
        /// <summary>
        /// Starts as DefaultSessionTokenManagerFactory until Register changes it.
        /// </summary>
        private static Type _defaultType = typeof(DefaultSessionTokenManagerFactory);
    }
}
