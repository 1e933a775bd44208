/*
 * Hands out cached AccountMetadataManagerFactory instances, one per factory type and account, and
 * falls back to DefaultAccountMetadataManagerFactory whenever the chosen type cannot be built.
 * Callers pick the type either through Register, which sets a static default, or through a
 * GetInstance<T> overload. Both routes end in one of two DoGetInstance methods. These look up a
 * shared, lock-guarded dictionary, build a factory through reflection on a miss, and store the
 * result. Any exception on that path is logged and answered with a fresh default factory that is
 * not cached. The factory itself only holds account data and wraps OnGetAccountMetadataManager so
 * that its failures become null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Identity
{
    internal abstract class AccountMetadataManagerFactory
    {
        /// <summary>
        /// Keys are "&lt;type full name&gt;_account_&lt;id&gt;" or "&lt;type full
        /// name&gt;_id_&lt;id&gt;". The same account reached through an Account and through
        /// a bare id therefore gets two separate entries.
        /// </summary>
        private static Dictionary<string, AccountMetadataManagerFactory> Instances { get; } = new Dictionary<string, AccountMetadataManagerFactory>();

        /// <summary>
        /// Guards every read and write of Instances. The lock is released while a factory is being
        /// built, so two callers may build for the same key at once; the second locked step decides
        /// which instance is kept.
        /// </summary>
        private static readonly object InstancesLock = new object();
        /// <summary>
        /// Starts as this abstract type, which has no public constructor. GetConstructor therefore
        /// returns null and DoGetInstance falls back to DefaultAccountMetadataManagerFactory until
        /// Register names another type.
        /// </summary>
        private static Type _defaultType = typeof(AccountMetadataManagerFactory);

        /// <summary>
        /// Replaces the default type for later non-generic GetInstance calls, without locking and
        /// without clearing Instances. Factories cached under the old type's keys stay in the
        /// dictionary, but these overloads no longer look them up.
        /// </summary>
        public static void Register<T>() where T : AccountMetadataManagerFactory
        {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(AccountMetadataManagerFactory)).Info("Registered default " + typeof(AccountMetadataManagerFactory).Name + " type to " + _defaultType, "Register");
        }

        public static AccountMetadataManagerFactory GetInstance(Account account)
        {
            try
            {
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountMetadataManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");

                Logger.GetInstance(typeof(AccountMetadataManagerFactory)).Info(
                    "Initializing " + typeof(DefaultAccountMetadataManagerFactory).FullName + "...",
                    "GetInstance");

                // The fallback is built outside DoGetInstance, so it is never added to Instances,
                // and the next call tries the chosen type again.
                return new DefaultAccountMetadataManagerFactory(account);
            }
        }

        public static AccountMetadataManagerFactory GetInstance(string accountId, string accessToken)
        {
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountMetadataManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");

                Logger.GetInstance(typeof(AccountMetadataManagerFactory)).Info(
                    "Initializing " + typeof(DefaultAccountMetadataManagerFactory).FullName + "...",
                    "GetInstance");

                return new DefaultAccountMetadataManagerFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// Prefers the proxy's Account and uses the id path only when there is none. A null proxy
        /// leads to GetInstance(null, null); DoGetInstance throws on the null id, so the caller
        /// gets an uncached default factory.
        /// </summary>
        internal static AccountMetadataManagerFactory GetInstance(AccountProxy accountProxy)
        {
            var identity = accountProxy?.GetAccount();
            if (identity == null)
            {
                return GetInstance(accountProxy?.GetId(), accountProxy?.GetAccessToken());
            }
            return GetInstance(identity);
        }

        /// <summary>
        /// Same as GetInstance(Account), but with an explicit type that neither reads nor changes
        /// the registered default.
        /// </summary>
        public static AccountMetadataManagerFactory GetInstance<T>(
            Account account
        ) where T : AccountMetadataManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountMetadataManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");

                Logger.GetInstance(typeof(AccountMetadataManagerFactory)).Info(
                    "Initializing " + typeof(DefaultAccountMetadataManagerFactory).FullName + "...",
                    "GetInstance");

                return new DefaultAccountMetadataManagerFactory(account);
            }
        }

        public static AccountMetadataManagerFactory GetInstance<T>(
            string accountId,
            string accessToken
        ) where T : AccountMetadataManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountMetadataManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");

                Logger.GetInstance(typeof(AccountMetadataManagerFactory)).Info(
                    "Initializing " + typeof(DefaultAccountMetadataManagerFactory).FullName + "...",
                    "GetInstance");

                return new DefaultAccountMetadataManagerFactory(accountId, accessToken);
            }
        }

        internal static AccountMetadataManagerFactory GetInstance<T>(AccountProxy accountProxy) where T : AccountMetadataManagerFactory
        {
            var identity = accountProxy?.GetAccount();
            if (identity == null)
            {
                return GetInstance<T>(accountProxy?.GetId(), accountProxy?.GetAccessToken());
            }
            return GetInstance<T>(identity);
        }

        /// <summary>
        /// The key joins the type's full name and the id, so type T with account id "42" gives
        /// "T_account_42". On a miss the type needs a public constructor taking exactly one
        /// Account. Without one, a DefaultAccountMetadataManagerFactory is cached under the
        /// requested type's key instead.
        /// </summary>
        private static AccountMetadataManagerFactory DoGetInstance(Type type, Account account)
        {
            if (account == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(AccountMetadataManagerFactory).Name + " instance");
            }

            var preferredKey = type.FullName + "_account_" + account.GetId();
            AccountMetadataManagerFactory preferredInstance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(preferredKey))
                {
                    preferredInstance = Instances[preferredKey];
                }
            }
            if (preferredInstance == null)
            {
                Logger.GetInstance(typeof(AccountMetadataManagerFactory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...", "DoGetInstance");

                var preferredConstructorInfo = type.GetConstructor(new[] { typeof(Account) });
                if (preferredConstructorInfo != null)
                {
                    // An exception thrown inside the constructor comes out of Invoke wrapped by
                    // reflection and ends in the uncached fallback of the calling GetInstance.
                    preferredInstance = (AccountMetadataManagerFactory)preferredConstructorInfo.Invoke(new object[] { account });
                }
            }
            if (preferredInstance == null)
            {
                Logger.GetInstance(typeof(AccountMetadataManagerFactory)).Info(
                    "Initializing " + typeof(DefaultAccountMetadataManagerFactory).FullName + "...",
                    "DoGetInstance");

                preferredInstance = new DefaultAccountMetadataManagerFactory(account);
            }

            // If another caller stored an entry for this key while this one was building, the
            // stored entry is returned and the instance built here is dropped. Every caller for an
            // account key therefore ends up with the same object.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(preferredKey))
                {
                    Instances.Add(preferredKey, preferredInstance);
                }
                else
                {
                    preferredInstance = Instances[preferredKey];
                }
            }
            return preferredInstance;
        }

        /// <summary>
        /// This overload rejects a null type or a null id, but not a blank id: an empty id gives
        /// the key "T_id_". The token goes to a public (string, string) constructor when the type
        /// has one.
        /// </summary>
        private static AccountMetadataManagerFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            if (type == null || accountId == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(AccountMetadataManagerFactory).Name + " instance");
            }

            var preferredKey = type.FullName + "_id_" + accountId;
            AccountMetadataManagerFactory preferredInstance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(preferredKey))
                {
                    preferredInstance = Instances[preferredKey];
                }
            }
            if (preferredInstance == null)
            {
                Logger.GetInstance(typeof(AccountMetadataManagerFactory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...", "DoGetInstance");

                var preferredConstructorInfo = type.GetConstructor(new[] { typeof(string), typeof(string) });
                if (preferredConstructorInfo != null)
                {
                    preferredInstance = (AccountMetadataManagerFactory)preferredConstructorInfo.Invoke(new object[] { accountId, accessToken });
                }
            }
            if (preferredInstance == null)
            {
                Logger.GetInstance(typeof(AccountMetadataManagerFactory)).Info(
                    "Initializing " + typeof(DefaultAccountMetadataManagerFactory).FullName + "...",
                    "DoGetInstance");

                preferredInstance = new DefaultAccountMetadataManagerFactory(accountId, accessToken);
            }

            // Adds the instance only while the key is free. The instance returned is the one this
            // call holds, whether it was found in the first lookup or built above.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(preferredKey))
                {
                    Instances.Add(preferredKey, preferredInstance);
                }
            }

            // The key leaves out the token, so a cached factory is handed the caller's latest
            // token on every lookup, unless it is null or blank. The Account overload does no such
            // update.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                preferredInstance.AccountToken = accessToken;
            }

            return preferredInstance;
        }

        /// <summary>
        /// Set only by the Account constructor, so it is null for factories built from an id and a
        /// token.
        /// </summary>
        protected Account AccountIdentity { get; }

        /// <summary>
        /// Stays empty when the factory is built from an Account or given a blank id.
        /// </summary>
        protected string AccountId { get; } = string.Empty;

        /// <summary>
        /// The private setter lets the static DoGetInstance refresh the token on a cached factory,
        /// while subclasses can only read it.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;

        /// <summary>
        /// Null or blank inputs keep the empty-string defaults, so subclasses never see null in
        /// these two properties.
        /// </summary>
        protected AccountMetadataManagerFactory(string accountId, string accountToken)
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

        protected AccountMetadataManagerFactory(Account accountIdentity)
        {
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        /// <summary>
        /// Any exception from the subclass is logged and turned into a null result, so callers have
        /// to check for null.
        /// </summary>
        public AccountMetadataManager GetAccountMetadataManager()
        {
            AccountMetadataManager accountMetadataManager = null;
            try
            {
                accountMetadataManager = OnGetAccountMetadataManager();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountMetadataManagerFactory)).Error(e.ToString(), "GetAccountMetadataManager");
            }
            return accountMetadataManager;
        }

        protected abstract AccountMetadataManager OnGetAccountMetadataManager();
    }
}
