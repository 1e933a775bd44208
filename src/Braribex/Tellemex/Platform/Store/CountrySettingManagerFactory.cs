/*
 * Keeps a process-wide cache of factory objects that produce CountrySettingManager instances, one
 * per concrete factory type and account key. Each GetInstance overload picks either the registered
 * default type or an explicit type argument and hands off to DoGetInstance. DoGetInstance looks in
 * the cache, builds a new object through a matching constructor found by reflection, and falls
 * back to DefaultCountrySettingManagerFactory when no such constructor exists. Any exception
 * raised on that path is logged, and the caller gets a default instance that is not cached.
 * Register only affects later non-generic calls; objects already cached stay under the old type's
 * key.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Reflection needs subclasses to expose a public constructor taking (Account) or (string,
    /// string), because Type.GetConstructor(Type[]) only finds public instance constructors. A
    /// subclass with only protected constructors is silently replaced by
    /// DefaultCountrySettingManagerFactory.
    /// </summary>
    internal abstract class CountrySettingManagerFactory
    {
        /// <summary>
        /// A key is the type's full name, then "_account_" or "_id_", then the id. The same
        /// id reached through an Account and through a plain id therefore yields two separate
        /// instances.
        /// </summary>
        private static readonly Dictionary<string, CountrySettingManagerFactory> Instances =
            new Dictionary<string, CountrySettingManagerFactory>();

        /// <summary>
        /// Guards every read and write of Instances, since Dictionary is not safe for concurrent
        /// use.
        /// </summary>
        private static readonly object InstancesLock = new object();

        /// <summary>
        /// Keeps the empty-string default when the Account constructor is used or the given id is
        /// null or blank, so it is never null.
        /// </summary>
        protected string AccountId { get; } = string.Empty;

        /// <summary>
        /// The private setter lets DoGetInstance refresh the token on cached id-based instances
        /// after they are built.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;

        /// <summary>
        /// Starts as the abstract base type, whose constructors are not public. Until Register
        /// runs, non-generic calls find no constructor and cache a
        /// DefaultCountrySettingManagerFactory under the base type's key.
        /// </summary>
        private static Type _defaultType = typeof(CountrySettingManagerFactory);

        /// <summary>
        /// Stays null for instances built from an id and token.
        /// </summary>
        protected Account AccountIdentity { get; }

        /// <summary>
        /// A null or blank argument leaves the matching property at its empty-string default.
        /// </summary>
        protected CountrySettingManagerFactory(string accountId, string accountToken)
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
        /// A null account leaves AccountIdentity null.
        /// </summary>
        protected CountrySettingManagerFactory(Account accountIdentity)
        {
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        /// <summary>
        /// There is no lock here, so if calls race, the last one wins. Instances cached earlier are
        /// not moved or cleared.
        /// </summary>
        public static void Register<T>() where T : CountrySettingManagerFactory
        {
            _defaultType = typeof(T);

            Logger.GetInstance(typeof(CountrySettingManagerFactory))
                  .Info("Registered default " + typeof(CountrySettingManagerFactory).Name + " type to " +
                        _defaultType, nameof(Register));
        }

        /// <summary>
        /// A null account makes DoGetInstance throw, which lands in the catch below. The fallback
        /// returned there is not cached, so the next call tries construction again.
        /// </summary>
        public static CountrySettingManagerFactory GetInstance(Account account)
        {
            try
            {
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(CountrySettingManagerFactory))
                      .Fatal("Instance initialization error: " + e, nameof(GetInstance));
                Logger.GetInstance(typeof(CountrySettingManagerFactory)).Info("Initializing " +
                                                                              typeof(
                                                                                      DefaultCountrySettingManagerFactory
                                                                                  ).FullName +
                                                                              "...", nameof(GetInstance));
                return new DefaultCountrySettingManagerFactory(account);
            }
        }

        /// <summary>
        /// A null accountId throws inside DoGetInstance and ends in the uncached fallback built
        /// from the same arguments. A null accessToken is allowed.
        /// </summary>
        public static CountrySettingManagerFactory GetInstance(string accountId, string accessToken)
        {
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(CountrySettingManagerFactory))
                      .Fatal("Instance initialization error: " + e, nameof(GetInstance));
                Logger.GetInstance(typeof(CountrySettingManagerFactory))
                      .Info("Initializing " + typeof(DefaultCountrySettingManagerFactory).FullName + "...",
                              nameof(GetInstance));
                return new DefaultCountrySettingManagerFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// Prefers the proxy's Account when it yields one. A null proxy becomes GetInstance(null,
        /// null), which falls back to an uncached default.
        /// </summary>
        internal static CountrySettingManagerFactory GetInstance(AccountProxy accountProxy)
        {
            var account = accountProxy?.GetAccount();
            return account == null
                       ? GetInstance(accountProxy?.GetId(), accountProxy?.GetAccessToken())
                       : GetInstance(account);
        }

        /// <summary>
        /// Uses T for both the constructor lookup and the cache key, whatever type was registered.
        /// </summary>
        public static CountrySettingManagerFactory GetInstance<T>(Account account) where T : CountrySettingManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(CountrySettingManagerFactory))
                      .Fatal("Instance initialization error: " + e, nameof(GetInstance));
                Logger.GetInstance(typeof(CountrySettingManagerFactory)).Info("Initializing " +
                                                                              typeof(
                                                                                      DefaultCountrySettingManagerFactory
                                                                                  ).FullName +
                                                                              "...", nameof(GetInstance));
                return new DefaultCountrySettingManagerFactory(account);
            }
        }

        public static CountrySettingManagerFactory GetInstance<T>(string accountId, string accessToken)
                where T : CountrySettingManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(CountrySettingManagerFactory))
                      .Fatal("Instance initialization error: " + e, nameof(GetInstance));
                Logger.GetInstance(typeof(CountrySettingManagerFactory))
                      .Info("Initializing " + typeof(DefaultCountrySettingManagerFactory).FullName + "...",
                              nameof(GetInstance));
                return new DefaultCountrySettingManagerFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// Routes like the non-generic proxy overload, but every path uses T.
        /// </summary>
        internal static
                CountrySettingManagerFactory GetInstance<T>(AccountProxy accountProxy) where T : CountrySettingManagerFactory
        {
            var account = accountProxy?.GetAccount();
            return account == null
                       ? GetInstance<T>(accountProxy?.GetId(), accountProxy?.GetAccessToken())
                       : GetInstance<T>(account);
        }

        private static CountrySettingManagerFactory DoGetInstance(Type type, Account account)
        {
            if (account == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(CountrySettingManagerFactory).Name +
                                            " instance");
            }

            // For example, type A.B.Foo and account id 42 give the key "A.B.Foo_account_42".
            var key = type.FullName + "_account_" + account.GetId();

            CountrySettingManagerFactory instance = null;
            // Lookup and insert happen in separate lock sections, so construction runs outside the
            // lock. If two threads miss at the same time, both build an object. Only the first one
            // to reach the second lock is stored, and each caller still returns the object it
            // built.
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (instance == null)
            {
                // The id passes through Mask before it is logged.
                Logger.GetInstance(typeof(CountrySettingManagerFactory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...",
                                                                              nameof(DoGetInstance));

                // Searches public instance constructors only, so a non-public (Account)
                // constructor yields null here.
                var constructor = type.GetConstructor(new[]
                {
                    typeof(Account)
                });
                if (constructor != null)
                {
                    // An exception thrown by the constructor arrives wrapped in
                    // TargetInvocationException and is handled by the calling GetInstance's catch.
                    instance = (CountrySettingManagerFactory) constructor.Invoke(new object[]
                    {
                        account
                    });
                }
            }

            // Unlike the catch-block fallbacks in GetInstance, this default is stored under the
            // requested type's key, so later calls reuse it without retrying reflection.
            if (instance == null)
            {
                Logger.GetInstance(typeof(CountrySettingManagerFactory)).Info("Initializing " +
                                                                              typeof(
                                                                                      DefaultCountrySettingManagerFactory
                                                                                  ).FullName +
                                                                              "...", nameof(DoGetInstance));
                instance = new DefaultCountrySettingManagerFactory(account);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            return instance;
        }

        /// <summary>
        /// Only type and accountId are checked. An empty id passes and gets its own key, and a null
        /// token is accepted.
        /// </summary>
        private static CountrySettingManagerFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            if (type == null || accountId == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(CountrySettingManagerFactory).Name +
                                            " instance");
            }

            // For example, type A.B.Foo and id 42 give "A.B.Foo_id_42", a different entry from the
            // account-based key for the same id.
            var key = type.FullName + "_id_" + accountId;

            CountrySettingManagerFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(CountrySettingManagerFactory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...",
                                                                              nameof(DoGetInstance));

                // Needs a public (string, string) constructor. Any other signature leads to the
                // default factory below.
                var constructor = type.GetConstructor(new[]
                {
                    typeof(string),
                    typeof(string)
                });
                if (constructor != null)
                {
                    instance = (CountrySettingManagerFactory) constructor.Invoke(new object[]
                    {
                        accountId,
                        accessToken
                    });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(CountrySettingManagerFactory)).Info("Initializing " +
                                                                              typeof(
                                                                                      DefaultCountrySettingManagerFactory
                                                                                  ).FullName +
                                                                              "...", nameof(DoGetInstance));
                instance = new DefaultCountrySettingManagerFactory(accountId, accessToken);
            }

            // The containsKey check keeps whichever instance was stored first. The instance
            // returned may therefore differ from the cached one when construction raced.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            // Runs on every call, so a cached id-based instance always carries the token from the
            // latest request; a null or blank token is skipped. Account-based instances get no such
            // update.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                instance.AccountToken = accessToken;
            }

            return instance;
        }

        /// <summary>
        /// Returns null when OnGetCountrySettingManager throws, after logging the error, so callers
        /// must handle a null result.
        /// </summary>
        public CountrySettingManager GetCountrySettingManager()
        {
            CountrySettingManager instance = null;
            try
            {
                instance = OnGetCountrySettingManager();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(CountrySettingManagerFactory)).Error(e.ToString(),
                                                                               nameof(GetCountrySettingManager));
            }

            return instance;
        }

        /// <summary>
        /// Subclasses create the actual manager here, using AccountIdentity or AccountId and
        /// AccountToken depending on which constructor built them.
        /// </summary>
        protected abstract CountrySettingManager OnGetCountrySettingManager();
    }
}
