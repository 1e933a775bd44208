/*
 * Keeps one seat-manager factory per concrete type and account in a shared dictionary and lets
 * callers obtain seat managers from it. The GetInstance overloads, including the AccountProxy
 * ones, choose the type (the registered default or T) and hand off to DoGetInstance. DoGetInstance
 * looks up a key under InstancesLock, builds a factory by reflection on a miss, and keeps
 * whichever instance reached the dictionary first. The id overload also pushes a non-blank token
 * onto the cached factory on every call. Exceptions are logged and replaced by an uncached default
 * factory, and GetContentSeatManager turns subclass failures into null.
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
    /// Reflection in DoGetInstance needs a public constructor on the subclass taking Account, or
    /// one taking two strings. A type lacking the matching one is silently replaced by the default
    /// type.
    /// </summary>
    internal abstract class ContentSeatManagerFactory
    {
        /* Static Variables */
        private static readonly object InstancesLock = new object();

        /// <summary>
        /// Keys are "&lt;type full name&gt;_account_&lt;id&gt;" or "&lt;type full
        /// name&gt;_id_&lt;id&gt;", so the Account path and the id path cache separately.
        /// </summary>
        private static Dictionary<string, ContentSeatManagerFactory> Instances { get; } = new Dictionary<string, ContentSeatManagerFactory>();

        /// <summary>
        /// Changed only by Register. Instances cached under an earlier default type's name remain
        /// and stay reachable through the generic overloads.
        /// </summary>
        private static Type _defaultType = typeof(DefaultContentSeatManagerFactory);

        /* Constructors */
        protected ContentSeatManagerFactory(string accountId, string accountToken)
        {
            // A blank id or token is ignored here, so both properties fall back to string.Empty
            // and never hold null.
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
        /// Only AccountIdentity is set on this path. AccountId and AccountToken keep their empty
        /// defaults.
        /// </summary>
        protected ContentSeatManagerFactory(Account accountIdentity)
        {
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        /* Static Methods */
        public static void Register<T>() where T : ContentSeatManagerFactory
        {
            _defaultType = typeof(T);

            Logger.GetInstance(typeof(ContentSeatManagerFactory)).Info("Registered default " + typeof(ContentSeatManagerFactory).Name + " type to " + _defaultType, "Register");
        }

        public static ContentSeatManagerFactory GetInstance(Account account)
        {
            try
            {
                // A null account makes DoGetInstance throw ArgumentException. The catch then
                // returns a default factory built around null.
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof (ContentSeatManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof (ContentSeatManagerFactory)).Info("Initializing " + typeof(ContentSeatManagerFactory).FullName + "...", "GetInstance");
                // The fallback instance is not added to Instances, so every failing call builds
                // another one.
                return new DefaultContentSeatManagerFactory(account);
            }
        }

        public static ContentSeatManagerFactory GetInstance(string accountId, string accessToken)
        {
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof (ContentSeatManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof (ContentSeatManagerFactory)).Info("Initializing " + typeof(DefaultContentSeatManagerFactory).FullName + "...", "GetInstance");
                return new DefaultContentSeatManagerFactory(accountId, accessToken);
            }
        }

        internal static ContentSeatManagerFactory GetInstance(AccountProxy accountProxy)
        {
            // The Account path is preferred when the proxy yields one. Otherwise the proxy's id
            // and token are used. A null proxy gives GetInstance(null, null), which fails the
            // null-id check and returns an uncached default factory.
            var account = accountProxy?.GetAccount();
            return account == null ? GetInstance(accountProxy?.GetId(), accountProxy?.GetAccessToken()) : GetInstance(account);
        }

        public static ContentSeatManagerFactory GetInstance<T>(Account account) where T : ContentSeatManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof (ContentSeatManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof (ContentSeatManagerFactory)).Info("Initializing " + typeof(DefaultContentSeatManagerFactory).FullName + "...", "GetInstance");
                return new DefaultContentSeatManagerFactory(account);
            }
        }

        public static ContentSeatManagerFactory GetInstance<T>(string accountId, string accessToken) where T : ContentSeatManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof (ContentSeatManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof (ContentSeatManagerFactory)).Info("Initializing " + typeof(DefaultContentSeatManagerFactory).FullName + "...", "GetInstance");
                return new DefaultContentSeatManagerFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// Same choice as the non-generic proxy overload, but both routes build and cache under T's
        /// full name instead of the registered default.
        /// </summary>
        internal static ContentSeatManagerFactory GetInstance<T>(AccountProxy accountProxy) where T : ContentSeatManagerFactory
        {
            var account = accountProxy?.GetAccount();
            return account == null ? GetInstance<T>(accountProxy?.GetId(), accountProxy?.GetAccessToken()) : GetInstance<T>(account);
        }

        private static ContentSeatManagerFactory DoGetInstance(Type type, Account account)
        {
            if (account == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(ContentSeatManagerFactory).Name + " instance");
            }

            // For example, type Ns.SeatFactory and account id 7 give Ns.SeatFactory_account_7. The
            // id-based path for the same user uses Ns.SeatFactory_id_7, a different entry.
            var key = type.FullName + "_account_" + account.GetId();

            ContentSeatManagerFactory factory = null;
            // The lock guards only the dictionary. Construction runs outside it, so one slow
            // constructor does not stall unrelated lookups.
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    factory = Instances[key];
                }
            }

            if (factory == null)
            {
                Logger.GetInstance(typeof(ContentSeatManagerFactory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...", "DoGetInstance");
                // GetConstructor with a type array matches public instance constructors only. When
                // none accepts Account, the code drops to the default type below. A constructor
                // that throws surfaces as TargetInvocationException in the calling GetInstance.
                var constructorInfo = type.GetConstructor(new[] { typeof(Account) });
                if (constructorInfo != null)
                {
                    factory = (ContentSeatManagerFactory)constructorInfo.Invoke(new object[] { account });
                }
            }

            if (factory == null)
            {
                Logger.GetInstance(typeof(ContentSeatManagerFactory)).Info("Initializing " + typeof(DefaultContentSeatManagerFactory).FullName + "...", "DoGetInstance");
                factory = new DefaultContentSeatManagerFactory(account);
            }

            // Two threads that both missed may each have built a factory. This second check keeps
            // the first one stored, so every caller for the key ends up sharing a single instance.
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

        private static ContentSeatManagerFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            // Only null is rejected; a blank id still gets cached.
            if (type == null || accountId == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(ContentSeatManagerFactory).Name + " instance");
            }

            // No trimming or case folding is applied, so ids differing only in spacing or case get
            // separate factories.
            var key = type.FullName + "_id_" + accountId;

            ContentSeatManagerFactory factory = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    factory = Instances[key];
                }
            }

            if (factory == null)
            {
                Logger.GetInstance(typeof(ContentSeatManagerFactory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...", "DoGetInstance");
                var constructorInfo = type.GetConstructor(new[] { typeof(string), typeof(string) });
                if (constructorInfo != null)
                {
                    // A null token is passed on unchanged. The base constructor then keeps
                    // AccountToken as string.Empty.
                    factory = (ContentSeatManagerFactory)constructorInfo.Invoke(new object[] { accountId, accessToken });
                }
            }

            if (factory == null)
            {
                Logger.GetInstance(typeof(ContentSeatManagerFactory)).Info("Initializing " + typeof(DefaultContentSeatManagerFactory).FullName + "...", "DoGetInstance");
                factory = new DefaultContentSeatManagerFactory(accountId, accessToken);
            }

            // Same first-stored-wins rule as the Account overload. A factory built by a losing
            // caller is discarded.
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

            // Refreshed on every call, including cache hits, unless null or blank. The Account path
            // never refreshes.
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
        /// The private setter is what lets DoGetInstance refresh the token on an existing factory.
        /// Subclasses see it as read-only.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;

        /* Protected Methods */
        protected abstract ContentSeatManager OnGetContentSeatManager();

        /* Public Methods */
        public ContentSeatManager GetContentSeatManager()
        {
            // Subclass exceptions are logged at error level and not rethrown. Callers get null and
            // need to handle it.
            ContentSeatManager contentSeatManager = null;
            try
            {
                contentSeatManager = OnGetContentSeatManager();
            }
            catch(Exception e)
            {
                Logger.GetInstance(typeof(ContentSeatManagerFactory)).Error(e.ToString(), "GetContentSeatManager");
            }
            return contentSeatManager;
        }
    }
}
