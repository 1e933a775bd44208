/*
 * Gives out one cached factory per concrete factory type and account, and through it a
 * ContentKeyManager built by the subclass. An Account, an id and token pair, or an AccountProxy
 * selects the route. Each route forms a type-and-id key, reuses a stored instance or builds one
 * through a public constructor found by reflection, and falls back to
 * DefaultContentKeyManagerFactory when none fits or construction throws. The id route overwrites
 * the cached instance's token on every call. Register changes the type used by the non-generic
 * lookups only.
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
    /// DefaultContentKeyManagerFactory rather than throwing.
    /// </summary>
    abstract class ContentKeyManagerFactory
    {
        /// <summary>
        /// GetContentKeyManager wraps this call, logs any exception it throws and returns null
        /// instead.
        /// </summary>
        protected abstract ContentKeyManager OnGetContentKeyManager();

        /// <summary>
        /// Set only by the Account constructor and null for factories built from an id and token.
        /// </summary>
        protected Account AccountIdentity
        {
            get;
        }

        protected string AccountId { get; } = string.Empty;

        /// <summary>
        /// DoGetInstance writes this through the private setter on shared cached instances, so a
        /// new token reaches every holder.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;

        /// <summary>
        /// A null or blank argument leaves the property at string.Empty. Reflection in
        /// DoGetInstance finds only public constructors, so a subclass built this way needs a
        /// public (string, string) constructor.
        /// </summary>
        protected ContentKeyManagerFactory(string accountId, string accountToken)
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

        protected ContentKeyManagerFactory(Account accountIdentity)
        {
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        /// <summary>
        /// This field is set without the lock. Generic lookups ignore it, and instances cached
        /// under the previous type stay under their old keys.
        /// </summary>
        public static void Register<T>() where T : ContentKeyManagerFactory
        {
            _defaultType = typeof(T);

            Logger
                .GetInstance(typeof(ContentKeyManagerFactory))
                .Info($"Registered default {nameof(ContentKeyManagerFactory)} type to {_defaultType}");
        }

        public static ContentKeyManagerFactory GetInstance(Account account)
        {
            try
            {
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyManagerFactory)).Fatal($"Instance initialization error: {e}");
                Logger.GetInstance(typeof(ContentKeyManagerFactory)).Info($"Initializing {typeof(ContentKeyManagerFactory).FullName}...");
                // The fallback is built fresh on each failure and never cached.
                return new DefaultContentKeyManagerFactory(account);
            }
        }

        /// <summary>
        /// A null accountId makes DoGetInstance throw, so the result is then an uncached default
        /// factory.
        /// </summary>
        public static ContentKeyManagerFactory GetInstance(string accountId, string accessToken)
        {
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyManagerFactory)).Fatal($"Instance initialization error: {e}");
                Logger.GetInstance(typeof(ContentKeyManagerFactory)).Info($"Initializing {typeof(DefaultContentKeyManagerFactory).FullName}...");
                return new DefaultContentKeyManagerFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// A null proxy turns every ?. into null, which leads to GetInstance(null, null) and the
        /// uncached default factory.
        /// </summary>
        internal static ContentKeyManagerFactory GetInstance(AccountProxy accountProxy)
        {
            var account = accountProxy?.GetAccount();
            return account == null ?
                GetInstance(accountProxy?.GetId(), accountProxy?.GetAccessToken()) :
                GetInstance(account);
        }

        public static ContentKeyManagerFactory GetInstance<T>(Account account) where T : ContentKeyManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyManagerFactory)).Fatal($"Instance initialization error: {e}");
                Logger.GetInstance(typeof(ContentKeyManagerFactory)).Info($"Initializing {typeof(DefaultContentKeyManagerFactory).FullName}...");
                return new DefaultContentKeyManagerFactory(account);
            }
        }

        public static ContentKeyManagerFactory GetInstance<T>(string accountId, string accessToken) where T : ContentKeyManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyManagerFactory)).Fatal($"Instance initialization error: {e}");
                Logger.GetInstance(typeof(ContentKeyManagerFactory)).Info($"Initializing {typeof(DefaultContentKeyManagerFactory).FullName}...");
                return new DefaultContentKeyManagerFactory(accountId, accessToken);
            }
        }

        internal static ContentKeyManagerFactory GetInstance<T>(AccountProxy accountProxy) where T : ContentKeyManagerFactory
        {
            var account = accountProxy?.GetAccount();
            return account == null ?
                GetInstance<T>(accountProxy?.GetId(), accountProxy?.GetAccessToken()) :
                GetInstance<T>(account);
        }

        private static ContentKeyManagerFactory DoGetInstance(Type type, Account account)
        {
            if (account == null)
            {
                throw new ArgumentException($"Invalid arguments to get {nameof(ContentKeyManagerFactory)} instance");
            }

            // The key is the type's full name, then "_account_", then the id. The infix
            // keeps these entries apart from the "_id_" entries of the string path.
            var name = $"{type.FullName}_account_{account.GetId()}";

            ContentKeyManagerFactory factory = null;

            // The constructor runs between two separately locked sections. Two callers that miss
            // together can each create a factory, and only the first insert is kept.
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(name))
                {
                    factory = Instances[name];
                }
            }

            if (factory == null)
            {
                Logger.GetInstance(typeof(ContentKeyManagerFactory)).Info($"Initializing {type.FullName}_account_{account.GetId().Mask()}...");

                // If no public constructor takes a single Account, this is null and the default
                // below is used.
                var constructorInfo = type.GetConstructor(new[] { typeof(Account) });
                if (constructorInfo != null)
                {
                    // A throwing constructor comes out of Invoke as a TargetInvocationException,
                    // which the calling GetInstance catches.
                    factory = (ContentKeyManagerFactory)constructorInfo.Invoke(new object[] { account });
                }
            }

            // The default is cached under the requested type's key, so later lookups for it skip
            // reflection.
            if (factory == null)
            {
                Logger.GetInstance(typeof(ContentKeyManagerFactory)).Info($"Initializing {typeof(DefaultContentKeyManagerFactory).FullName}...");
                factory = new DefaultContentKeyManagerFactory(account);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(name)) { Instances.Add(name, factory); }
            }

            return factory;
        }

        private static ContentKeyManagerFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            // An empty or blank accountId is accepted here and keyed as given, while the
            // constructor stores string.Empty for it.
            if (type == null || accountId == null)
            {
                throw new ArgumentException($"Invalid arguments to get {nameof(ContentKeyManagerFactory)} instance");
            }

            // For a type whose full name is A.B and id 42, the key is "A.B_id_42".
            var name = $"{type.FullName}_id_{accountId}";

            ContentKeyManagerFactory factory = null;

            lock (InstancesLock)
            {
                if (Instances.ContainsKey(name))
                {
                    factory = Instances[name];
                }
            }

            if (factory == null)
            {
                Logger.GetInstance(typeof(ContentKeyManagerFactory)).Info($"Initializing {type.FullName}_id_{accountId.Mask()}...");

                var constructorInfo = type.GetConstructor(new[] { typeof(string), typeof(string) });
                if (constructorInfo != null)
                {
                    factory = (ContentKeyManagerFactory)constructorInfo.Invoke(new object[] { accountId, accessToken });
                }
            }

            if (factory == null)
            {
                Logger.GetInstance(typeof(ContentKeyManagerFactory)).Info($"Initializing {typeof(DefaultContentKeyManagerFactory).FullName}...");
                factory = new DefaultContentKeyManagerFactory(accountId, accessToken);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(name)) { Instances.Add(name, factory); }
            }

            // This runs after caching on both new and cached instances, with no blank check, so a
            // call whose token is null or whitespace sets that value on the shared instance.
            factory.AccountToken = accessToken;

            return factory;
        }

        /// <summary>
        /// The result is null when the subclass hook throws; the exception is logged at Error
        /// level.
        /// </summary>
        public ContentKeyManager GetContentKeyManager()
        {
            ContentKeyManager manager = null;

            try
            {
                manager = OnGetContentKeyManager();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyManagerFactory)).Error(e.ToString());
            }

            return manager;
        }

        /// <summary>
        /// Shared across every subclass and account for the process lifetime; entries are only
        /// added.
        /// </summary>
        private static Dictionary<string, ContentKeyManagerFactory> Instances { get; } = new Dictionary<string, ContentKeyManagerFactory>();

        private static readonly object InstancesLock = new object();

        private static Type _defaultType = typeof(DefaultContentKeyManagerFactory);
    }
}
