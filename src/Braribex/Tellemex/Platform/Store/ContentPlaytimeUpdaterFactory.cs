/*
 * Resolves, caches and hands out playtime-updater factories, one per concrete factory type and
 * account. Register<T> sets the shared default type used by the non-generic GetInstance overloads,
 * while GetInstance<T> picks a type for a single call. Every GetInstance overload goes through one
 * of two DoGetInstance overloads. These look up a lock-guarded static cache and build a missing
 * entry by reflection from a constructor that matches the arguments. They fall back to
 * DefaultContentPlaytimeUpdaterFactory when no such constructor is found or when anything throws.
 * Callers then get updaters through GetContentPlaytimeUpdater, which defers to the subclass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    [Obsolete("This class is obsoleted. Please use ContentPlaytimeUpdaterV2Factory")]
    internal abstract class ContentPlaytimeUpdaterFactory
    {
        /// <summary>
        /// Null or blank arguments leave AccountId and AccountToken at their string.Empty
        /// initializers, so subclasses never read null from them; AccountIdentity stays null on
        /// this path.
        /// </summary>
        protected ContentPlaytimeUpdaterFactory(string accountId, string accountToken)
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
        /// A null account leaves AccountIdentity null, and AccountId and AccountToken keep
        /// string.Empty here, so subclasses built this way must read the account from
        /// AccountIdentity.
        /// </summary>
        protected ContentPlaytimeUpdaterFactory(Account accountIdentity)
        {
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        /// <summary>
        /// Affects only later non-generic GetInstance calls; entries cached under the previous
        /// default type stay, because cache keys include the type name.
        /// </summary>
        public static void Register<T>() where T : ContentPlaytimeUpdaterFactory
        {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(ContentPlaytimeUpdaterFactory)).Info(
                "Registered default " + typeof(ContentPlaytimeUpdaterFactory).Name + " type to " + _defaultType,
                "Register");
        }

        /// <summary>
        /// Any failure in DoGetInstance is logged as fatal, including the ArgumentException for a
        /// null account. The caller then gets a fresh DefaultContentPlaytimeUpdaterFactory that is
        /// not cached, so each failing call gets a new object.
        /// </summary>
        public static ContentPlaytimeUpdaterFactory GetInstance(Account account)
        {
            try
            {
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterFactory)).Fatal(
                    "Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterFactory)).Info(
                    "Initializing " + typeof(DefaultContentPlaytimeUpdaterFactory).FullName + "...",
                    "GetInstance");
                return new DefaultContentPlaytimeUpdaterFactory(account);
            }
        }

        /// <summary>
        /// Same fallback as the Account overload. Here a null accountId raises the
        /// ArgumentException, while a null accessToken is allowed through.
        /// </summary>
        public static ContentPlaytimeUpdaterFactory GetInstance(string accountId, string accessToken)
        {
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterFactory)).Fatal(
                    "Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterFactory)).Info(
                    "Initializing " + typeof(DefaultContentPlaytimeUpdaterFactory).FullName + "...",
                    "GetInstance");
                return new DefaultContentPlaytimeUpdaterFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// T applies to this call only; the registered default is left untouched.
        /// </summary>
        public static ContentPlaytimeUpdaterFactory GetInstance<T>(Account account) where T : ContentPlaytimeUpdaterFactory
        {
            try
            {
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterFactory)).Fatal(
                    "Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterFactory)).Info(
                    "Initializing " + typeof(DefaultContentPlaytimeUpdaterFactory).FullName + "...",
                    "GetInstance");
                return new DefaultContentPlaytimeUpdaterFactory(account);
            }
        }

        public static ContentPlaytimeUpdaterFactory GetInstance<T>(string accountId, string accessToken) where T : ContentPlaytimeUpdaterFactory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterFactory)).Fatal(
                    "Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterFactory)).Info(
                    "Initializing " + typeof(DefaultContentPlaytimeUpdaterFactory).FullName + "...",
                    "GetInstance");
                return new DefaultContentPlaytimeUpdaterFactory(accountId, accessToken);
            }
        }

        private static ContentPlaytimeUpdaterFactory DoGetInstance(Type type, Account account)
        {
            if (account == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(ContentPlaytimeUpdaterFactory).Name +
                                            " instance");
            }

            // For a type Foo.Bar and an account whose GetId() returns "42", the key is
            // "Foo.Bar_account_42". The id-string path uses "_id_", so the same id never shares an
            // entry across the two paths.
            var key = type.FullName + "_account_" + account.GetId();

            ContentPlaytimeUpdaterFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterFactory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...",
                    "DoGetInstance");
                // GetConstructor with a type array finds public instance constructors only, and
                // this class's own constructors are protected. So the initial _defaultType, the
                // abstract base, gives null here, as does any subclass without a public (Account)
                // constructor. A constructor that throws surfaces as TargetInvocationException and
                // ends in the GetInstance catch.
                var constructorInfo = type.GetConstructor(new[] { typeof(Account) });
                if (constructorInfo != null)
                {
                    instance = (ContentPlaytimeUpdaterFactory)constructorInfo.Invoke(new object[] { account });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterFactory)).Info(
                    "Initializing " + typeof(DefaultContentPlaytimeUpdaterFactory).FullName + "...",
                    "DoGetInstance");
                // This fallback is cached under the requested type's key, so later calls for that
                // type and account return this same default factory.
                instance = new DefaultContentPlaytimeUpdaterFactory(account);
            }

            // Construction runs outside the lock, so two threads that miss the same key can both
            // build an instance. The first insert is kept, and the other caller still returns the
            // object it built.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            return instance;
        }

        private static ContentPlaytimeUpdaterFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            // Unlike the Account overload, this one checks type for null; accessToken may be null
            // or blank.
            if (type == null || accountId == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(ContentPlaytimeUpdaterFactory).Name +
                                            " instance");
            }

            var key = type.FullName + "_id_" + accountId;

            ContentPlaytimeUpdaterFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterFactory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...",
                    "DoGetInstance");
                // Needs a public (string, string) constructor. The token passed here reaches only
                // a newly built instance; cached ones are updated further down.
                var constructorInfo = type.GetConstructor(new[] { typeof(string), typeof(string) });
                if (constructorInfo != null)
                {
                    instance = (ContentPlaytimeUpdaterFactory)constructorInfo.Invoke(new object[] { accountId, accessToken });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterFactory)).Info(
                    "Initializing " + typeof(DefaultContentPlaytimeUpdaterFactory).FullName + "...",
                    "DoGetInstance");
                instance = new DefaultContentPlaytimeUpdaterFactory(accountId, accessToken);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            // This runs on cached instances as well, so the factory always holds the token from
            // the latest call. Like the constructor, it skips null or blank tokens.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                instance.AccountToken = accessToken;
            }

            return instance;
        }

        /// <summary>
        /// Returns null after logging an error when the subclass throws, so callers must handle a
        /// null updater.
        /// </summary>
        public ContentPlaytimeUpdater GetContentPlaytimeUpdater()
        {
            ContentPlaytimeUpdater instance = null;

            try
            {
                instance = OnGetContentPlaytimeUpdater();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterFactory)).Error(e.ToString(),
                    "GetContentPlaytimeUpdater");
            }

            return instance;
        }

        protected abstract ContentPlaytimeUpdater OnGetContentPlaytimeUpdater();

        protected Account AccountIdentity { get; }

        protected string AccountId { get; } = string.Empty;

        /// <summary>
        /// The private setter is what lets DoGetInstance refresh the token on a cached instance.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;

        /// <summary>
        /// Shared by all subclasses; entries are only ever added, never replaced or removed.
        /// </summary>
        private static Dictionary<string, ContentPlaytimeUpdaterFactory> Instances { get; } =
            new Dictionary<string, ContentPlaytimeUpdaterFactory>();

        private static readonly object InstancesLock = new object();
        private static Type _defaultType = typeof(ContentPlaytimeUpdaterFactory);
    }
}
