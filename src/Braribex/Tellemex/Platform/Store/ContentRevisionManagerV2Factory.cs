/*
 * Caches one factory per concrete type and account, and hands out content revision managers from
 * it. Each GetInstance overload passes either the registered default type or an explicit T to
 * DoGetInstance. DoGetInstance builds a key, checks the shared Instances dictionary under
 * InstancesLock, creates the factory by reflection on a miss, and keeps whichever instance was
 * stored first for that key. Any exception along the way is logged and answered with a fresh
 * default factory that is not cached. Subclasses supply OnGetContentRevisionManager, and
 * GetContentRevisionManager wraps it so that a failure yields null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Braribex.Tellemex.Platform.Identity;

using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Json;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// DoGetInstance can build a subclass only if it exposes a public constructor taking Account
    /// and one taking two strings. Without the matching one, the default type is created instead.
    /// </summary>
    internal abstract class ContentRevisionManagerV2Factory
    {
        /* Static Variables */
        private static readonly object InstancesLock = new object();

        /// <summary>
        /// Keys look like "&lt;type full name&gt;_account_&lt;id&gt;" or "&lt;type full
        /// name&gt;_id_&lt;id&gt;". An Account and a plain id for the same user therefore
        /// get separate entries.
        /// </summary>
        private static Dictionary<string, ContentRevisionManagerV2Factory> Instances { get; } = new Dictionary<string, ContentRevisionManagerV2Factory>();

        /// <summary>
        /// Register swaps this value. Entries already cached under the previous type's name stay in
        /// Instances and are still returned to callers who name that type explicitly.
        /// </summary>
        private static Type _defaultType = typeof(DefaultContentRevisionManagerV2Factory);

        /* Constructors */
        protected ContentRevisionManagerV2Factory(string accountId, string accountToken)
        {
            // A null or blank id leaves AccountId as string.Empty rather than null, and a blank
            // token likewise leaves AccountToken empty.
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
        /// This path sets only AccountIdentity, so AccountId and AccountToken stay string.Empty.
        /// AccountIdentity stays null when null is passed.
        /// </summary>
        protected ContentRevisionManagerV2Factory(Account accountIdentity)
        {
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        /* Static Methods */
        public static void Register<T>() where T : ContentRevisionManagerV2Factory
        {
            // Only calls made after this use the new type. Nothing already in Instances is removed
            // or rebuilt.
            _defaultType = typeof(T);

            Logger.GetInstance(typeof(ContentRevisionManagerV2Factory)).Info("Registered default " + typeof(ContentRevisionManagerV2Factory).Name + " type to " + _defaultType, "Register");
        }

        public static ContentRevisionManagerV2Factory GetInstance(Account account)
        {
            try
            {
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                // The fallback below is created directly and never stored in Instances, so the
                // next call goes through DoGetInstance again. For a null account, DoGetInstance
                // throws ArgumentException and this branch returns a default factory with no
                // account.
                Logger.GetInstance(typeof (ContentRevisionManagerV2Factory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof (ContentRevisionManagerV2Factory)).Info("Initializing " + typeof(DefaultContentRevisionManagerV2Factory).FullName + "...", "GetInstance");
                return new DefaultContentRevisionManagerV2Factory(account);
            }
        }

        public static ContentRevisionManagerV2Factory GetInstance(string accountId, string accessToken)
        {
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof (ContentRevisionManagerV2Factory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof (ContentRevisionManagerV2Factory)).Info("Initializing " + typeof(DefaultContentRevisionManagerV2Factory).FullName + "...", "GetInstance");
                return new DefaultContentRevisionManagerV2Factory(accountId, accessToken);
            }
        }

        /// <summary>
        /// Uses T instead of the registered default type. Because the type's full name is part of
        /// the key, T gets its own cache entry even for an account already cached under the default
        /// type.
        /// </summary>
        public static ContentRevisionManagerV2Factory GetInstance<T>(Account account) where T : ContentRevisionManagerV2Factory
        {
            try
            {
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof (ContentRevisionManagerV2Factory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof (ContentRevisionManagerV2Factory)).Info("Initializing " + typeof(DefaultContentRevisionManagerV2Factory).FullName + "...", "GetInstance");
                return new DefaultContentRevisionManagerV2Factory(account);
            }
        }

        public static ContentRevisionManagerV2Factory GetInstance<T>(string accountId, string accessToken) where T : ContentRevisionManagerV2Factory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof (ContentRevisionManagerV2Factory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof (ContentRevisionManagerV2Factory)).Info("Initializing " + typeof(DefaultContentRevisionManagerV2Factory).FullName + "...", "GetInstance");
                return new DefaultContentRevisionManagerV2Factory(accountId, accessToken);
            }
        }

        private static ContentRevisionManagerV2Factory DoGetInstance(Type type, Account account)
        {
            if (account == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(ContentRevisionManagerV2Factory).Name + " instance");
            }

            // For example, type Ns.MyFactory and account id 42 give the key
            // Ns.MyFactory_account_42.
            var key = type.FullName + "_account_" + account.GetId();

            ContentRevisionManagerV2Factory factory = null;
            // Only dictionary access is locked. Construction happens outside the lock, so a slow
            // constructor does not hold up lookups for other keys.
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    factory = Instances[key];
                }
            }

            if (factory == null)
            {
                Logger.GetInstance(typeof(ContentRevisionManagerV2Factory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...", "DoGetInstance");
                // Type.GetConstructor(Type[]) searches public instance constructors only. A type
                // without a public Account constructor yields null here and falls through to the
                // default type. An exception thrown inside the constructor leaves Invoke wrapped
                // in TargetInvocationException and reaches the GetInstance catch.
                var constructorInfo = type.GetConstructor(new[] { typeof(Account) });
                if (constructorInfo != null)
                {
                    factory = (ContentRevisionManagerV2Factory)constructorInfo.Invoke(new object[] { account });
                }
            }

            if (factory == null)
            {
                Logger.GetInstance(typeof(ContentRevisionManagerV2Factory)).Info("Initializing " + typeof(DefaultContentRevisionManagerV2Factory).FullName + "...", "DoGetInstance");
                factory = new DefaultContentRevisionManagerV2Factory(account);
            }

            // Two callers can miss at the same moment and each build a factory. Rechecking under
            // the lock keeps the one added first and returns it to both, and the other instance is
            // dropped.
            lock (InstancesLock)
            {
                if (!(Instances.ContainsKey(key)))
                {
                    Instances.Add(key, factory);
                }
                else
                {
                    factory = Instances[key];
                }
            }

            return factory;
        }

        private static ContentRevisionManagerV2Factory DoGetInstance(Type type, string accountId, string accessToken)
        {
            // Only a null id is rejected. An empty id still forms a key such as Ns.MyFactory_id_
            // and is cached like any other.
            if (type == null || accountId == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(ContentRevisionManagerV2Factory).Name + " instance");
            }

            var key = type.FullName + "_id_" + accountId;

            ContentRevisionManagerV2Factory factory = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    factory = Instances[key];
                }
            }

            if (factory == null)
            {
                Logger.GetInstance(typeof(ContentRevisionManagerV2Factory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...", "DoGetInstance");
                var constructorInfo = type.GetConstructor(new[] { typeof(string), typeof(string) });
                if (constructorInfo != null)
                {
                    // The token is passed through as given, even when null. The constructor then
                    // leaves AccountToken as string.Empty.
                    factory = (ContentRevisionManagerV2Factory)constructorInfo.Invoke(new object[] { accountId, accessToken });
                }
            }

            if (factory == null)
            {
                Logger.GetInstance(typeof(ContentRevisionManagerV2Factory)).Info("Initializing " + typeof(DefaultContentRevisionManagerV2Factory).FullName + "...", "DoGetInstance");
                factory = new DefaultContentRevisionManagerV2Factory(accountId, accessToken);
            }

            lock (InstancesLock)
            {
                if (!(Instances.ContainsKey(key)))
                {
                    Instances.Add(key, factory);
                }
                else
                {
                    factory = Instances[key];
                }
            }

            // Runs on every call, cached or new, so the latest token wins. Like the constructor,
            // it skips a null or blank token. The Account overload never refreshes anything.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                factory.AccountToken = accessToken;
            }
            return factory;
        }

        /* Protected Properties */
        protected Account AccountIdentity { get; }

        protected string AccountId { get; } = string.Empty;

        /// <summary>
        /// The private setter lets the static DoGetInstance replace the token on a cached instance,
        /// while subclasses can only read it.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;

        /* Protected Methods */

        protected abstract ContentRevisionManagerV2 OnGetContentRevisionManager();

        /* Public Methods */
        public ContentRevisionManagerV2 GetContentRevisionManager()
        {
            // Any exception from the subclass is logged as an error and swallowed. Callers receive
            // null and must check for it.
            ContentRevisionManagerV2 contentRevisionManager = null;
            try
            {
                contentRevisionManager = OnGetContentRevisionManager();
            }
            catch(Exception e)
            {
                Logger.GetInstance(typeof(ContentRevisionManagerV2Factory)).Error(e.ToString(), "GetContentRevisionManager");
            }
            return contentRevisionManager;
        }
    }
}
