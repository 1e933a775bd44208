/*
 * Keeps one shared factory per factory type and account, and each factory produces a
 * PartnerManager through the subclass hook OnGetPartnerManager. Callers go through a GetInstance
 * overload, which picks either the type set by Register or an explicit type argument and passes it
 * to a DoGetInstance variant. That variant looks in a cache keyed by type name plus account id. On
 * a miss it builds the factory by reflection on a public constructor that matches the arguments,
 * and uses DefaultPartnerManagerFactory when no such constructor exists. Any exception on this
 * path is logged and answered with a new default factory that is not cached.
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
    /// DoGetInstance can only build a subclass that has a public constructor taking (string,
    /// string) or (Account), because Type.GetConstructor with a type array finds only public
    /// constructors; otherwise the default factory stands in.
    /// </summary>
    internal abstract class PartnerManagerFactory
    {
        /// <summary>
        /// Null or blank arguments leave AccountId and AccountToken at string.Empty, and
        /// AccountIdentity stays null on this path.
        /// </summary>
        protected PartnerManagerFactory(string accountId, string accountToken)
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
        /// This constructor sets only AccountIdentity, so AccountId and AccountToken stay empty
        /// strings for factories built from an Account.
        /// </summary>
        protected PartnerManagerFactory(Account accountIdentity)
        {
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        /// <summary>
        /// Called only by GetPartnerManager, which catches and logs anything thrown here.
        /// </summary>
        protected abstract PartnerManager OnGetPartnerManager();

        /// <summary>
        /// This changes only the type that later non-generic GetInstance calls use; entries already
        /// cached under another type's name stay in Instances.
        /// </summary>
        public static void Register<T>() where T : PartnerManagerFactory
        {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(PartnerManagerFactory)).Info(
                "Registered default " + typeof(PartnerManagerFactory).Name + " type to " + _defaultType, "Register");
        }

        /// <summary>
        /// A null account makes DoGetInstance throw ArgumentException, which is caught here and
        /// answered with a default factory built for this call alone.
        /// </summary>
        public static PartnerManagerFactory GetInstance(Account account)
        {
            try
            {
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PartnerManagerFactory)).Fatal(
                    "Instance initialization error: " + e, "GetInstance");

                Logger.GetInstance(typeof(PartnerManagerFactory)).Info(
                    "Initializing " + typeof(PartnerManagerFactory).FullName + "...", "GetInstance");

                return new DefaultPartnerManagerFactory(account);
            }
        }

        public static PartnerManagerFactory GetInstance(string accountId, string accessToken)
        {
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PartnerManagerFactory)).Fatal(
                    "Instance initialization error: " + e, "GetInstance");

                Logger.GetInstance(typeof(PartnerManagerFactory)).Info(
                    "Initializing " + typeof(DefaultPartnerManagerFactory).FullName + "...", "GetInstance");

                return new DefaultPartnerManagerFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// A proxy that yields an Account takes the account path; otherwise its id and token take
        /// the string path. With a null proxy every value is null, so GetInstance(null, null)
        /// throws inside DoGetInstance and returns a new default factory built from nulls.
        /// </summary>
        internal static PartnerManagerFactory GetInstance(AccountProxy accountProxy)
        {
            var account = accountProxy?.GetAccount();

            return account == null
                ? GetInstance(accountProxy?.GetId(), accountProxy?.GetAccessToken())
                : GetInstance(account);
        }

        /// <summary>
        /// Ignores the registered default and uses T for both the cache key and the reflected
        /// constructor.
        /// </summary>
        public static PartnerManagerFactory GetInstance<T>(Account account)
            where T : PartnerManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PartnerManagerFactory)).Fatal(
                    "Instance initialization error: " + e, "GetInstance");

                Logger.GetInstance(typeof(PartnerManagerFactory)).Info(
                    "Initializing " + typeof(DefaultPartnerManagerFactory).FullName + "...", "GetInstance");

                return new DefaultPartnerManagerFactory(account);
            }
        }

        public static PartnerManagerFactory GetInstance<T>(string accountId, string accessToken)
            where T : PartnerManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PartnerManagerFactory)).Fatal(
                    "Instance initialization error: " + e, "GetInstance");

                Logger.GetInstance(typeof(PartnerManagerFactory)).Info(
                    "Initializing " + typeof(DefaultPartnerManagerFactory).FullName + "...", "GetInstance");

                return new DefaultPartnerManagerFactory(accountId, accessToken);
            }
        }

        internal static PartnerManagerFactory GetInstance<T>(AccountProxy accountProxy)
            where T : PartnerManagerFactory
        {
            var account = accountProxy?.GetAccount();

            return account == null
                ? GetInstance<T>(accountProxy?.GetId(), accountProxy?.GetAccessToken())
                : GetInstance<T>(account);
        }

        private static PartnerManagerFactory DoGetInstance(Type type, Account account)
        {
            if (account == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(PartnerManagerFactory).Name + " instance");
            }

            // With account id 42 the key is the type's full name followed by _account_42. The
            // string path uses _id_ instead, so the same account reached both ways gets two
            // separate cached factories.
            var uniId = type.FullName + "_account_" + account.GetId();

            PartnerManagerFactory instance = null;
            // The lock covers only the lookup, and construction below runs outside it, so two
            // threads that miss at the same moment can each build an instance.
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(uniId))
                {
                    instance = Instances[uniId];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(PartnerManagerFactory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...", "DoGetInstance");

                // If the constructor throws, Invoke wraps the error in TargetInvocationException,
                // and the calling GetInstance handles it.
                var classConstructor = type.GetConstructor(new[] { typeof(Account) });
                if (classConstructor != null)
                {
                    instance = (PartnerManagerFactory)classConstructor.Invoke(new object[] { account });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(PartnerManagerFactory)).Info(
                    "Initializing " + typeof(DefaultPartnerManagerFactory).FullName + "...", "DoGetInstance");

                // This fallback is cached under the requested type's key, so later calls for that
                // type and account get the same default factory.
                instance = new DefaultPartnerManagerFactory(account);
            }

            // Only the first instance stored for a key is kept, but this call still returns the
            // instance it found or built.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(uniId))
                {
                    Instances.Add(uniId, instance);
                }
            }

            return instance;
        }

        private static PartnerManagerFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            // Only null is rejected here; an empty accountId passes and becomes part of the key.
            if (type == null || accountId == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(PartnerManagerFactory).Name + " instance");
            }

            var uniId = type.FullName + "_id_" + accountId;

            PartnerManagerFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(uniId))
                {
                    instance = Instances[uniId];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(PartnerManagerFactory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...", "DoGetInstance");

                // The token passed here may be null, and the base constructor then leaves
                // AccountToken empty.
                var classConstructor = type.GetConstructor(new[] { typeof(string), typeof(string) });
                if (classConstructor != null)
                {
                    instance = (PartnerManagerFactory)classConstructor.Invoke(new object[] { accountId, accessToken });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(PartnerManagerFactory)).Info(
                    "Initializing " + typeof(DefaultPartnerManagerFactory).FullName + "...", "DoGetInstance");

                instance = new DefaultPartnerManagerFactory(accountId, accessToken);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(uniId))
                {
                    Instances.Add(uniId, instance);
                }
            }

            // This runs on cached hits too, so every call replaces the token on the shared
            // instance with the latest one. Like the constructor, it skips null or blank tokens.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                instance.AccountToken = accessToken;
            }

            return instance;
        }

        /// <summary>
        /// Returns null whenever OnGetPartnerManager throws, after logging the exception, so
        /// callers must check the result.
        /// </summary>
        public PartnerManager GetPartnerManager()
        {
            PartnerManager manager = null;
            try
            {
                manager = OnGetPartnerManager();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PartnerManagerFactory)).Error(e.ToString(), "GetPartnerManager");
            }

            return manager;
        }

        private static readonly object InstancesLock = new object();
        /// <summary>
        /// Until Register is called, this holds the abstract class itself. Its constructors are
        /// protected, so GetConstructor finds none and every instance falls back to the default
        /// factory.
        /// </summary>
        private static Type _defaultType = typeof(PartnerManagerFactory);

        /// <summary>
        /// Shared by every subclass, and no member removes entries, so a cached factory lasts as
        /// long as the type is loaded.
        /// </summary>
        private static Dictionary<string, PartnerManagerFactory> Instances { get; }
            = new Dictionary<string, PartnerManagerFactory>();

        protected string AccountId { get; } = string.Empty;

        protected Account AccountIdentity { get; }

        /// <summary>
        /// The private setter lets only the base class change this after construction; the string
        /// path of DoGetInstance does so on each call that passes a non-blank token.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;
    }
}
