using System;
using System.Collections.Generic;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Caches one factory per type and account key, built by reflection from _defaultType or an
    /// explicit type argument. Every failure path ends in a DefaultBundledContentManagerFactory, so
    /// GetInstance never returns null.
    /// </summary>
    internal abstract class BundledContentManagerFactory
    {
        private static readonly object InstancesLock = new object();

        /// <summary>
        /// Until Register is called this names the abstract base, which has no public constructor,
        /// so lookups fall through to DefaultBundledContentManagerFactory.
        /// </summary>
        private static Type _defaultType = typeof(BundledContentManagerFactory);

        private static Dictionary<string, BundledContentManagerFactory> Instances { get; } =
            new Dictionary<string, BundledContentManagerFactory>();

        /// <summary>
        /// A blank id or token leaves the empty-string default in place instead of storing null or
        /// whitespace.
        /// </summary>
        protected BundledContentManagerFactory(string accountId, string accountToken)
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
        /// This constructor leaves AccountId and AccountToken empty, and the string constructor
        /// leaves AccountIdentity null.
        /// </summary>
        protected BundledContentManagerFactory(Account accountIdentity)
        {
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        protected Account AccountIdentity { get; }

        protected string AccountId { get; } = string.Empty;

        /// <summary>
        /// Unlike AccountId it has a private setter, because DoGetInstance refreshes the token on
        /// cached instances.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;

        /// <summary>
        /// Affects only later GetInstance calls without a type argument. Instances cached under the
        /// old type stay in the cache.
        /// </summary>
        public static void Register<T>() where T : BundledContentManagerFactory
        {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(BundledContentManagerFactory)).Info(
                "Registered default " + typeof(BundledContentManagerFactory).Name + " type to " + _defaultType,
                "Register");
        }

        public static BundledContentManagerFactory GetInstance(Account account)
        {
            try
            {
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(BundledContentManagerFactory)).Fatal(
                    "Instance initialization error: " + e,
                    "GetInstance");

                Logger.GetInstance(typeof(BundledContentManagerFactory)).Info(
                    "Initializing " + typeof(DefaultBundledContentManagerFactory).FullName + "...",
                    "GetInstance");
                // Any failure, including a null account, is logged as Fatal and answered with a
                // new default factory that is not cached.
                return new DefaultBundledContentManagerFactory(account);
            }
        }

        public static BundledContentManagerFactory GetInstance(string accountId, string accessToken)
        {
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(BundledContentManagerFactory)).Fatal(
                    "Instance initialization error: " + e,
                    "GetInstance");

                Logger.GetInstance(typeof(BundledContentManagerFactory)).Info(
                    "Initializing " + typeof(DefaultBundledContentManagerFactory).FullName + "...",
                    "GetInstance");
                return new DefaultBundledContentManagerFactory(accountId, accessToken);
            }
        }

        public static BundledContentManagerFactory GetInstance<T>(Account account)
            where T : BundledContentManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(BundledContentManagerFactory)).Fatal(
                    "Instance initialization error: " + e,
                    "GetInstance");

                Logger.GetInstance(typeof(BundledContentManagerFactory)).Info(
                    "Initializing " + typeof(DefaultBundledContentManagerFactory).FullName + "...",
                    "GetInstance");
                return new DefaultBundledContentManagerFactory(account);
            }
        }

        public static BundledContentManagerFactory GetInstance<T>(
            string accountId,
            string accessToken) where T : BundledContentManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(BundledContentManagerFactory)).Fatal(
                    "Instance initialization error: " + e,
                    "GetInstance");

                Logger.GetInstance(typeof(BundledContentManagerFactory)).Info(
                    "Initializing " + typeof(DefaultBundledContentManagerFactory).FullName + "...",
                    "GetInstance");
                return new DefaultBundledContentManagerFactory(accountId, accessToken);
            }
        }

        private static BundledContentManagerFactory DoGetInstance(Type type, Account account)
        {
            if (account == null)
            {
                throw new ArgumentException(
                    "Invalid arguments to get " + typeof(BundledContentManagerFactory).Name + " instance");
            }

            var key = type.FullName + "_account_" + account.GetId();

            BundledContentManagerFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(BundledContentManagerFactory)).Info(
                    "Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...",
                    "DoGetInstance");

                // Needs a public constructor taking exactly an Account. Without one, the default
                // factory is built and cached under this type's key.
                var constructor = type.GetConstructor(new[] { typeof(Account) });
                if (constructor != null)
                {
                    instance = (BundledContentManagerFactory)constructor.Invoke(
                        new object[] { account });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(BundledContentManagerFactory)).Info(
                    "Initializing " + typeof(DefaultBundledContentManagerFactory).FullName + "...",
                    "DoGetInstance");
                instance = new DefaultBundledContentManagerFactory(account);
            }

            // If two callers build for the same key at once, the first one stored stays cached and
            // the other caller still returns its own.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            return instance;
        }

        private static BundledContentManagerFactory DoGetInstance(
            Type type,
            string accountId,
            string accessToken)
        {
            // A null id throws, and GetInstance answers with the default factory; a null token is
            // accepted.
            if (type == null || accountId == null)
            {
                throw new ArgumentException(
                    "Invalid arguments to get " + typeof(BundledContentManagerFactory).Name + " instance");
            }

            // The "_id_" marker keeps these keys apart from the "_account_" ones.
            var key = type.FullName + "_id_" + accountId;

            BundledContentManagerFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(BundledContentManagerFactory)).Info(
                    "Initializing " + type.FullName + "_id_" + accountId.Mask() + "...",
                    "DoGetInstance");

                var constructor = type.GetConstructor(new[] { typeof(string), typeof(string) });
                if (constructor != null)
                {
                    instance = (BundledContentManagerFactory)constructor.Invoke(
                        new object[] { accountId, accessToken });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(BundledContentManagerFactory)).Info(
                    "Initializing " + typeof(DefaultBundledContentManagerFactory).FullName + "...",
                    "DoGetInstance");
                instance = new DefaultBundledContentManagerFactory(accountId, accessToken);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }

                // Also runs on cache hits, so the latest token replaces the stored one for everyone
                // holding this instance. Like the constructor, it leaves the stored token in place
                // for null or blank tokens.
                if (!string.IsNullOrWhiteSpace(accessToken))
                {
                    instance.AccountToken = accessToken;
                }
            }

            return instance;
        }

        protected abstract BundledContentManager OnGetBundledContentManager();

        /// <summary>
        /// Returns null when the hook throws.
        /// </summary>
        public BundledContentManager GetBundledContentManager()
        {
            BundledContentManager manager = null;

            try
            {
                manager = OnGetBundledContentManager();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(BundledContentManagerFactory)).Error(
                    e.ToString(),
                    "GetBundledContentManager");
            }

            return manager;
        }
    }
}
