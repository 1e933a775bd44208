/*
 * Creates, caches and hands out factories that produce SubscriptionSeatManager objects, one per
 * factory type and account. Each GetInstance overload uses either the type set by Register or an
 * explicit type argument, then calls one of two DoGetInstance paths: one takes an Account, the
 * other an id and token. Both paths check a shared static dictionary under a lock, build any
 * missing factory through a matching public constructor found by reflection, fall back to
 * DefaultSubscriptionSeatManagerFactory, and cache the result. If either path throws, the
 * exception is logged and an uncached default factory is returned instead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Util;
using Logger = Braribex.Vita.Core.Log.Logger;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract class SubscriptionSeatManagerFactory
    {
        /// <summary>
        /// Only the string constructor sets this, and only to a non-blank value, so it is never
        /// null; factories built from an Account keep it empty.
        /// </summary>
        protected string AccountId { get; } = string.Empty;
        
        /// <summary>
        /// The private setter lets DoGetInstance replace the token on a factory that is already
        /// cached.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;
     
        /// <summary>
        /// Only the Account constructor sets this, so it stays null for factories built from an id
        /// and token.
        /// </summary>
        protected Account AccountIdentity { get; }

        /// <summary>
        /// Null or whitespace arguments keep the empty-string defaults rather than storing null.
        /// </summary>
        protected SubscriptionSeatManagerFactory(string accountId, string accountToken)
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
        /// A null account leaves AccountIdentity null, while AccountId and AccountToken stay empty.
        /// </summary>
        protected SubscriptionSeatManagerFactory(Account accountIdentity)
        {
            if (null != accountIdentity)
            {
                AccountIdentity = accountIdentity;
            }
        }
        
        /// <summary>
        /// Changes only which type later non-generic GetInstance calls create. Factories already
        /// cached under other type keys are kept and still returned.
        /// </summary>
        public static void Register<T>() where T : SubscriptionSeatManagerFactory
        {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(SubscriptionSeatManagerFactory)).Info("Registered default " + typeof(SubscriptionSeatManagerFactory).Name + " type to " + _defaultType);
        }
        
        /// <summary>
        /// A null account makes DoGetInstance throw, so it ends up here. The fallback is built with
        /// that null account and is not cached, so every failing call creates a new one.
        /// </summary>
        public static SubscriptionSeatManagerFactory GetInstance(Account account)
        {
            try
            {
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionSeatManagerFactory)).Fatal("Instance initialization error: " + e);
                Logger.GetInstance(typeof(SubscriptionSeatManagerFactory)).Info("Initializing " + typeof(DefaultSubscriptionSeatManagerFactory).FullName + "...");
                return new DefaultSubscriptionSeatManagerFactory(account);
            }
        }
        
        /// <summary>
        /// A null accountId is rejected by DoGetInstance and handled by this catch. The fallback
        /// default factory is not cached.
        /// </summary>
        public static SubscriptionSeatManagerFactory GetInstance(string accountId, string accessToken)
        {
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionSeatManagerFactory)).Fatal("Instance initialization error: " + e);
                Logger.GetInstance(typeof(SubscriptionSeatManagerFactory)).Info("Initializing " + typeof(DefaultSubscriptionSeatManagerFactory).FullName + "...");
                return new DefaultSubscriptionSeatManagerFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// Prefers the proxy's Account. When the proxy or its account is null, the id and token are
        /// used instead. A null proxy passes a null id, which falls through to the catch fallback
        /// of the string overload.
        /// </summary>
        internal static SubscriptionSeatManagerFactory GetInstance(AccountProxy accountProxy)
        {
            var account = accountProxy?.GetAccount();
            if (null == account)
            {
                return GetInstance(accountProxy?.GetId(), accountProxy?.GetAccessToken());
            }

            return GetInstance(account);
        }
        
        /// <summary>
        /// Same as the Account overload above, but uses T instead of the registered default type.
        /// </summary>
        public static SubscriptionSeatManagerFactory GetInstance<T>(Account account) where T : SubscriptionSeatManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionSeatManagerFactory)).Fatal("Instance initialization error: " + e);
                Logger.GetInstance(typeof(SubscriptionSeatManagerFactory)).Info("Initializing " + typeof(DefaultSubscriptionSeatManagerFactory).FullName + "...");
                return new DefaultSubscriptionSeatManagerFactory(account);
            }
        }
        
        /// <summary>
        /// Same as the id and token overload above, but uses T instead of the registered default
        /// type.
        /// </summary>
        public static SubscriptionSeatManagerFactory GetInstance<T>(string accountId, string accessToken) where T : SubscriptionSeatManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionSeatManagerFactory)).Fatal("Instance initialization error: " + e);
                Logger.GetInstance(typeof(SubscriptionSeatManagerFactory)).Info("Initializing " + typeof(DefaultSubscriptionSeatManagerFactory).FullName + "...");
                return new DefaultSubscriptionSeatManagerFactory(accountId, accessToken);
            }
        }
        
        /// <summary>
        /// Same preference order as the non-generic proxy overload, with T passed through to both
        /// branches.
        /// </summary>
        internal static SubscriptionSeatManagerFactory GetInstance<T>(AccountProxy accountProxy) where T : SubscriptionSeatManagerFactory
        {
            var account = accountProxy?.GetAccount();
            if (null == account)
            {
                return GetInstance<T>(accountProxy?.GetId(), accountProxy?.GetAccessToken());
            }

            return GetInstance<T>(account);
        }

        private static SubscriptionSeatManagerFactory DoGetInstance(Type type, Account account)
        {
            if (null == account)
            {
                throw new ArgumentException(@"Invalid arguments to get " + typeof(SubscriptionSeatManagerFactory).Name + @" instance");
            }
            
            // mask user id here for more secure on logging and log view especially.
            var key = type.FullName + @"_account_" + account.GetId();
            
            // Keys look like "Full.TypeName_account_" plus the id. The id path uses "_id_",
            // so one user can hold two separate cached factories.
            SubscriptionSeatManagerFactory instance = null;
            // The lookup is locked, but construction is not. Concurrent first calls for one key may each build an
            // instance. Only the first is cached, and the others are still returned to their
            // callers.
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (null == instance)
            {
                Logger.GetInstance(typeof(SubscriptionSeatManagerFactory)).Info("Initializing " + type.FullName + @"_account_" + account.GetId().Mask() + "...");
                // GetConstructor with a type array finds only public constructors, so a subclass
                // with only protected constructors gets null here. It then gets the default
                // factory, which is cached under this type's key.
                var constructorInfo = type.GetConstructor(new[] { typeof(Account) });
                if (null != constructorInfo)
                {
                    // If the constructor throws, Invoke wraps the exception in a
                    // TargetInvocationException, which reaches the catch block of the calling
                    // GetInstance.
                    instance = (SubscriptionSeatManagerFactory)constructorInfo.Invoke(new object[] { account });
                }
            }

            if (null == instance)
            {
                Logger.GetInstance(typeof(SubscriptionSeatManagerFactory)).Info("Initializing " + typeof(DefaultSubscriptionSeatManagerFactory).FullName + "...");
                instance = new DefaultSubscriptionSeatManagerFactory(account);
            }

            lock (InstancesLock)
            {
                // The second check keeps the first cached instance when another thread added one
                // while this thread was building its own.
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }
            
            return instance;
        }
        
        private static SubscriptionSeatManagerFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            // Only null is rejected, so an empty accountId is accepted and cached under a key
            // ending in "_id_".
            if (null == type || null == accountId)
            {
                throw new ArgumentException(@"Invalid arguments to get " + typeof(SubscriptionSeatManagerFactory).Name + @" instance");
            }
            // mask user id here for more secure on logging and log view especially.
            var key = type.FullName + @"_id_" + accountId;

            SubscriptionSeatManagerFactory instance = null;
            lock (InstancesLock)
            {
                // Worked example: two calls with id "abc" and tokens "t1" then "t2" both use key
                // "Full.TypeName_id_abc". The second call gets the same object back, and its token
                // is changed to "t2" further below.
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (null == instance)
            {
                Logger.GetInstance(typeof(SubscriptionSeatManagerFactory)).Info("Initializing " + type.FullName + @"_id_" + accountId.Mask() + "...");
                // The constructor must be public and take exactly two strings; if none is found,
                // this type's key caches the default factory.
                var constructorInfo = type.GetConstructor(new[] { typeof(string), typeof(string) });
                if (null != constructorInfo)
                {
                    instance = (SubscriptionSeatManagerFactory)constructorInfo.Invoke(new object[] { accountId, accessToken });
                }
            }

            if (null == instance)
            {
                Logger.GetInstance(typeof(SubscriptionSeatManagerFactory)).Info("Initializing " + typeof(DefaultSubscriptionSeatManagerFactory).FullName + "...");
                instance = new DefaultSubscriptionSeatManagerFactory(accountId, accessToken);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            // Runs on cached instances as well, so the latest token wins for every holder of this
            // factory. Like the constructor, this skips a null or blank token.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                // This assignment runs outside the lock, so concurrent calls with different tokens
                // decide the final value by which one writes last.
                instance.AccountToken = accessToken;
            }

            return instance;
        }
        
        /// <summary>
        /// Any exception from the subclass is logged and turned into a null result, so callers must
        /// handle null.
        /// </summary>
        public SubscriptionSeatManager GetSubscriptionSeatManager()
        {
            SubscriptionSeatManager result = null;

            try
            {
                result = OnGetSubscriptionSeatManager();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SubscriptionSeatManagerFactory)).Error(e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Subclasses implement this; GetSubscriptionSeatManager catches and logs any exception it
        /// throws.
        /// </summary>
        protected abstract SubscriptionSeatManager OnGetSubscriptionSeatManager();
        
        /// <summary>
        /// Shared by all subclasses and both key formats. The code here never removes entries, so
        /// it holds one factory for each distinct type and account key requested.
        /// </summary>
        private static Dictionary<string, SubscriptionSeatManagerFactory> Instances { get; } = new Dictionary<string, SubscriptionSeatManagerFactory>();
        private static readonly Object InstancesLock = new Object();
        /// <summary>
        /// Used by the non-generic GetInstance overloads until Register replaces it.
        /// </summary>
        private static Type _defaultType = typeof(DefaultSubscriptionSeatManagerFactory);
    }
}
