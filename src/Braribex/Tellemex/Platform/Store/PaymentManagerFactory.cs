/*
 * Caches one factory per factory type and account, and each factory yields a PaymentManager
 * through the subclass hook OnGetPaymentManager. A GetInstance overload picks the type registered
 * with Register or an explicit type argument, and DoGetInstance looks that type and account up in
 * a shared dictionary. On a miss, DoGetInstance builds the factory by reflection or falls back to
 * DefaultPaymentManagerFactory, then stores it. Failures are logged, and the caller gets an
 * uncached default factory instead.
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
    /// A subclass is built by reflection only through a public (string, string) or (Account)
    /// constructor; otherwise the default factory is used.
    /// </summary>
    internal abstract class PaymentManagerFactory
    {
        /// <summary>
        /// Null or blank values keep the string.Empty defaults, and AccountIdentity remains null.
        /// </summary>
        protected PaymentManagerFactory(string accountId, string accountToken)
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
        /// AccountId and AccountToken stay empty here unless DoGetInstance assigns AccountToken
        /// later.
        /// </summary>
        protected PaymentManagerFactory(Account accountIdentity)
        {
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        /// <summary>
        /// Any exception thrown here is logged by GetPaymentManager and turned into a null result.
        /// </summary>
        protected abstract PaymentManager OnGetPaymentManager();

        /// <summary>
        /// Affects only later non-generic GetInstance calls; factories cached under an earlier type
        /// key are kept.
        /// </summary>
        public static void Register<T>() where T : PaymentManagerFactory
        {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(PaymentManagerFactory)).Info(
                "Registered default " + typeof(PaymentManagerFactory).Name + " type to " + _defaultType, "Register");
        }

        public static PaymentManagerFactory GetInstance(Account account)
        {
            try
            {
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PaymentManagerFactory)).Fatal(
                    "Instance initialization error: " + e, "GetInstance");

                Logger.GetInstance(typeof(PaymentManagerFactory)).Info(
                    "Initializing " + typeof(PaymentManagerFactory).FullName + "...", "GetInstance");

                return new DefaultPaymentManagerFactory(account);
            }
        }

        /// <summary>
        /// A null accountId makes DoGetInstance throw ArgumentException. The catch below then
        /// returns a new DefaultPaymentManagerFactory built from the same arguments, and that
        /// factory is not cached.
        /// </summary>
        public static PaymentManagerFactory GetInstance(string accountId, string accessToken)
        {
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PaymentManagerFactory)).Fatal(
                    "Instance initialization error: " + e, "GetInstance");

                Logger.GetInstance(typeof(PaymentManagerFactory)).Info(
                    "Initializing " + typeof(DefaultPaymentManagerFactory).FullName + "...", "GetInstance");

                return new DefaultPaymentManagerFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// T replaces the registered default in both the cache key and the constructor lookup.
        /// </summary>
        public static PaymentManagerFactory GetInstance<T>(Account account)
            where T : PaymentManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PaymentManagerFactory)).Fatal(
                    "Instance initialization error: " + e, "GetInstance");

                Logger.GetInstance(typeof(PaymentManagerFactory)).Info(
                    "Initializing " + typeof(DefaultPaymentManagerFactory).FullName + "...", "GetInstance");

                return new DefaultPaymentManagerFactory(account);
            }
        }

        public static PaymentManagerFactory GetInstance<T>(string accountId, string accessToken)
            where T : PaymentManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PaymentManagerFactory)).Fatal(
                    "Instance initialization error: " + e, "GetInstance");

                Logger.GetInstance(typeof(PaymentManagerFactory)).Info(
                    "Initializing " + typeof(DefaultPaymentManagerFactory).FullName + "...", "GetInstance");

                return new DefaultPaymentManagerFactory(accountId, accessToken);
            }
        }

        private static PaymentManagerFactory DoGetInstance(Type type, Account account)
        {
            if (account == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(PaymentManagerFactory).Name + " instance");
            }

            // For account id 7 the key ends in _account_7; string lookups use _id_, so the two
            // paths never share an entry.
            var uniId = type.FullName + "_account_" + account.GetId();

            PaymentManagerFactory instance = null;
            // The lock covers only the read; building happens unlocked, so concurrent misses can
            // each construct a factory.
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(uniId))
                {
                    instance = Instances[uniId];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(PaymentManagerFactory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...", "DoGetInstance");

                // Only public constructors match, and exceptions they throw arrive wrapped in
                // TargetInvocationException at the calling GetInstance.
                var classConstructor = type.GetConstructor(new[] { typeof(Account) });
                if (classConstructor != null)
                {
                    instance = (PaymentManagerFactory)classConstructor.Invoke(new object[] { account });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(PaymentManagerFactory)).Info(
                    "Initializing " + typeof(DefaultPaymentManagerFactory).FullName + "...", "DoGetInstance");

                // The fallback is stored under the requested type's key, so later lookups for that
                // key return it.
                instance = new DefaultPaymentManagerFactory(account);
            }

            // The first stored instance wins, yet this call returns its own instance.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(uniId))
                {
                    Instances.Add(uniId, instance);
                }
            }

            return instance;
        }

        private static PaymentManagerFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            // Rejects a null type or a null accountId; an empty accountId is accepted.
            if (type == null || accountId == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(PaymentManagerFactory).Name + " instance");
            }

            var uniId = type.FullName + "_id_" + accountId;

            PaymentManagerFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(uniId))
                {
                    instance = Instances[uniId];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(PaymentManagerFactory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...", "DoGetInstance");

                // A null accessToken here leaves AccountToken empty after construction.
                var classConstructor = type.GetConstructor(new[] { typeof(string), typeof(string) });
                if (classConstructor != null)
                {
                    instance = (PaymentManagerFactory)classConstructor.Invoke(new object[] { accountId, accessToken });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(PaymentManagerFactory)).Info(
                    "Initializing " + typeof(DefaultPaymentManagerFactory).FullName + "...", "DoGetInstance");

                instance = new DefaultPaymentManagerFactory(accountId, accessToken);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(uniId))
                {
                    Instances.Add(uniId, instance);
                }
            }

            // Runs on cache hits as well and assigns without any blank check, so a null or empty
            // argument replaces the token held by the shared instance.
            instance.AccountToken = accessToken;

            return instance;
        }

        /// <summary>
        /// The result is null when OnGetPaymentManager throws, so callers must handle null.
        /// </summary>
        public PaymentManager GetPaymentManager()
        {
            PaymentManager manager = null;
            try
            {
                manager = OnGetPaymentManager();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PaymentManagerFactory)).Error(e.ToString(), "GetPaymentManager");
            }

            return manager;
        }

        private static readonly object InstancesLock = new object();
        /// <summary>
        /// Starts as the abstract class, whose protected constructors GetConstructor cannot see, so
        /// the default factory is used until Register runs.
        /// </summary>
        private static Type _defaultType = typeof(PaymentManagerFactory);

        /// <summary>
        /// Shared across all subclasses, and no member removes entries.
        /// </summary>
        private static Dictionary<string, PaymentManagerFactory> Instances { get; }
            = new Dictionary<string, PaymentManagerFactory>();

        protected string AccountId { get; } = string.Empty;

        protected Account AccountIdentity { get; }

        /// <summary>
        /// Only this class can reassign it, which the string path of DoGetInstance does on every
        /// call.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;
    }
}
