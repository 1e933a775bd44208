/*
 * Hands out one cached factory per concrete factory type and account, and through it a
 * ContentDescendantManager built by the subclass. Callers pass an Account, an id and token pair,
 * or an AccountProxy, which takes the Account route when it yields an account and the id route
 * otherwise. Each route builds a cache key, then reuses a stored instance or creates one through a
 * public constructor found by reflection. If no such constructor exists or construction throws,
 * DefaultContentDescendantManagerFactory is used instead. Register changes the type read by the
 * non-generic lookups, so lookups made before it use the previous type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Base for per-account factories. Instances are cached in a static map keyed by concrete type
    /// name plus the account id. Every lookup failure falls back to
    /// DefaultContentDescendantManagerFactory rather than throwing.
    /// </summary>
    abstract class ContentDescendantManagerFactory
    {
        /// <summary>
        /// GetContentDescendantManager calls this, and if it throws, that method logs the exception
        /// and returns null.
        /// </summary>
        protected abstract ContentDescendantManager OnGetContentDescendantManager();

        /// <summary>
        /// Only the Account constructor sets this, so it stays null for factories built from an id
        /// and token.
        /// </summary>
        protected Account AccountIdentity
        {
            get;
        }

        /// <summary>
        /// Stays string.Empty when the Account constructor is used or the given id is null or
        /// blank.
        /// </summary>
        protected string AccountId { get; } = string.Empty;

        /// <summary>
        /// The private setter lets DoGetInstance replace the token on an instance that is already
        /// cached, so every holder of that instance sees the new token.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;

        /// <summary>
        /// DoGetInstance looks up this constructor shape by reflection, which sees only public
        /// constructors, so a subclass needs a public (string, string) constructor to be built
        /// directly.
        /// </summary>
        protected ContentDescendantManagerFactory(string accountId, string accountToken)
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

        protected ContentDescendantManagerFactory(Account accountIdentity)
        {
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        /// <summary>
        /// Only the non-generic GetInstance overloads read this field. It is set without the lock,
        /// and instances cached under the previous type keep their old keys.
        /// </summary>
        public static void Register<T>() where T : ContentDescendantManagerFactory
        {
            _defaultType = typeof(T);

            Logger
                .GetInstance(typeof(ContentDescendantManagerFactory))
                .Info($"Registered default {nameof(ContentDescendantManagerFactory)} type to {_defaultType}");
        }

        public static ContentDescendantManagerFactory GetInstance(Account account)
        {
            try
            {
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentDescendantManagerFactory)).Fatal($"Instance initialization error: {e}");
                Logger.GetInstance(typeof(ContentDescendantManagerFactory)).Info($"Initializing {typeof(DefaultContentDescendantManagerFactory).FullName}...");
                // This fallback is created fresh on every failure and is not cached, so repeated
                // failures give distinct instances.
                return new DefaultContentDescendantManagerFactory(account);
            }
        }

        /// <summary>
        /// A null accountId makes DoGetInstance throw, so this overload then returns an uncached
        /// default factory built from the null id and token.
        /// </summary>
        public static ContentDescendantManagerFactory GetInstance(string accountId, string accessToken)
        {
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentDescendantManagerFactory)).Fatal($"Instance initialization error: {e}");
                Logger.GetInstance(typeof(ContentDescendantManagerFactory)).Info($"Initializing {typeof(DefaultContentDescendantManagerFactory).FullName}...");
                return new DefaultContentDescendantManagerFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// With a null proxy every ?. yields null, so this becomes GetInstance(null, null) and ends
        /// in the uncached default factory.
        /// </summary>
        internal static ContentDescendantManagerFactory GetInstance(AccountProxy accountProxy)
        {
            var account = accountProxy?.GetAccount();
            return account == null ?
                GetInstance(accountProxy?.GetId(), accountProxy?.GetAccessToken()) :
                GetInstance(account);
        }

        public static ContentDescendantManagerFactory GetInstance<T>(Account account) where T : ContentDescendantManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentDescendantManagerFactory)).Fatal($"Instance initialization error: {e}");
                Logger.GetInstance(typeof(ContentDescendantManagerFactory)).Info($"Initializing {typeof(DefaultContentDescendantManagerFactory).FullName}...");
                return new DefaultContentDescendantManagerFactory(account);
            }
        }

        public static ContentDescendantManagerFactory GetInstance<T>(string accountId, string accessToken) where T : ContentDescendantManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentDescendantManagerFactory)).Fatal($"Instance initialization error: {e}");
                Logger.GetInstance(typeof(ContentDescendantManagerFactory)).Info($"Initializing {typeof(DefaultContentDescendantManagerFactory).FullName}...");
                return new DefaultContentDescendantManagerFactory(accountId, accessToken);
            }
        }

        internal static ContentDescendantManagerFactory GetInstance<T>(AccountProxy accountProxy) where T : ContentDescendantManagerFactory
        {
            var account = accountProxy?.GetAccount();
            return account == null ?
                GetInstance<T>(accountProxy?.GetId(), accountProxy?.GetAccessToken()) :
                GetInstance<T>(account);
        }

        private static ContentDescendantManagerFactory DoGetInstance(Type type, Account account)
        {
            if (account == null)
            {
                throw new ArgumentException($"Invalid arguments to get {nameof(ContentDescendantManagerFactory)} instance");
            }

            // The key is the type's full name, then "_account_", then the id. The
            // "_account_" and "_id_" infixes keep Account-based and string-based entries for the
            // same id apart.
            var name = $"{type.FullName}_account_{account.GetId()}";

            // Lookup and insert take the lock separately, and the constructor runs outside it. Two
            // callers that miss at once can each build a factory, and only the first insert stays
            // in the map.
            ContentDescendantManagerFactory factory = null;

            lock (InstancesLock)
            {
                Instances.TryGetValue(name, out factory);
            }

            if (factory == null)
            {
                Logger.GetInstance(typeof(ContentDescendantManagerFactory)).Info($"Initializing {type.FullName}_account_{account.GetId().Mask()}...");

                // If the type has no public constructor taking a single Account, constructorInfo
                // is null and the default below is used.
                var constructorInfo = type.GetConstructor(new[] { typeof(Account) });
                if (constructorInfo != null)
                {
                    // A constructor that throws surfaces as a TargetInvocationException, which
                    // leaves this method and is caught by the calling GetInstance.
                    factory = (ContentDescendantManagerFactory)constructorInfo.Invoke(new object[] { account });
                }
            }

            // The default made here is stored under the requested type's key, so later lookups for
            // that type and account return it without trying reflection again.
            if (factory == null)
            {
                Logger.GetInstance(typeof(ContentDescendantManagerFactory)).Info($"Initializing {typeof(DefaultContentDescendantManagerFactory).FullName}...");
                factory = new DefaultContentDescendantManagerFactory(account);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(name)) { Instances.Add(name, factory); }
            }

            return factory;
        }

        /// <summary>
        /// An empty or blank accountId passes this check and goes into the key as given, while the
        /// constructor stores string.Empty for it.
        /// </summary>
        private static ContentDescendantManagerFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            if (type == null || accountId == null)
            {
                throw new ArgumentException($"Invalid arguments to get {nameof(ContentDescendantManagerFactory)} instance");
            }

            // For a type whose full name is A.B and id 42, the key is "A.B_id_42".
            var name = $"{type.FullName}_id_{accountId}";

            ContentDescendantManagerFactory factory = null;

            lock (InstancesLock)
            {
                Instances.TryGetValue(name, out factory);
            }

            if (factory == null)
            {
                Logger.GetInstance(typeof(ContentDescendantManagerFactory)).Info($"Initializing {type.FullName}_id_{accountId.Mask()}...");

                var constructorInfo = type.GetConstructor(new[] { typeof(string), typeof(string) });
                if (constructorInfo != null)
                {
                    factory = (ContentDescendantManagerFactory)constructorInfo.Invoke(new object[] { accountId, accessToken });
                }
            }

            if (factory == null)
            {
                Logger.GetInstance(typeof(ContentDescendantManagerFactory)).Info($"Initializing {typeof(DefaultContentDescendantManagerFactory).FullName}...");
                factory = new DefaultContentDescendantManagerFactory(accountId, accessToken);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(name)) { Instances.Add(name, factory); }
            }

            // This runs after caching and, like the constructor, skips a null or blank token.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                factory.AccountToken = accessToken;
            }

            return factory;
        }

        /// <summary>
        /// Callers must check the result for null, which is returned when the hook throws; the
        /// exception is logged at Error level.
        /// </summary>
        public ContentDescendantManager GetContentDescendantManager()
        {
            ContentDescendantManager manager = null;

            try
            {
                manager = OnGetContentDescendantManager();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentDescendantManagerFactory)).Error(e.ToString());
            }

            return manager;
        }

        /// <summary>
        /// Shared by every subclass and account for the life of the process; entries are added but
        /// never removed.
        /// </summary>
        private static Dictionary<string, ContentDescendantManagerFactory> Instances { get; } = new Dictionary<string, ContentDescendantManagerFactory>();

        private static readonly object InstancesLock = new object();

        private static Type _defaultType = typeof(DefaultContentDescendantManagerFactory);
    }
}
