/*
 * Hands out one ContentRevisionManagerFactory per concrete type and account, cached in a static
 * dictionary under a lock, with the static GetInstance overloads routing through two DoGetInstance
 * methods keyed either by Account or by id string. Before Register is called the type built is
 * DefaultContentRevisionManagerFactory; with Register or the generic overloads it is T, created by
 * reflection through a public (Account) or (string, string) constructor, with the default factory
 * used when that constructor is absent. When two callers race to build the same key, both end up
 * with whichever factory reached the dictionary first. Errors while resolving are logged and
 * answered with a new default factory that is not cached. GetContentRevisionManager passes the
 * caller's revision list to the subclass hook and turns any exception into null.
 */
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Log;
using System;
using System.Collections.Generic;
using System.Reflection;

// ReSharper disable once CheckNamespace
namespace Braribex.Tellemex.Platform.Store
{
    internal abstract class ContentRevisionManagerFactory
    {
        /// <summary>
        /// Null for factories made through the (string, string) constructor; only the Account
        /// constructor assigns it.
        /// </summary>
        protected Account AccountIdentity { get; }

        /// <summary>
        /// Stays empty for factories built from an Account and for a blank id.
        /// </summary>
        protected string AccountId { get; } = string.Empty;

        /// <summary>
        /// Writable only inside this class, which lets the id-based lookup refresh it on a factory
        /// that is already cached.
        /// </summary>
        protected string AccountToken { private set; get; } = string.Empty;

        /// <summary>
        /// Null, empty and whitespace-only values keep the empty defaults, so AccountId and
        /// AccountToken are never null.
        /// </summary>
        protected ContentRevisionManagerFactory(string accountId, string accountToken)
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
        /// Leaves AccountId and AccountToken at their empty defaults; a null account leaves
        /// AccountIdentity null as well.
        /// </summary>
        protected ContentRevisionManagerFactory(Account accountIdentity)
        {
            if (null != accountIdentity)
            {
                AccountIdentity = accountIdentity;
            }
        }

        /// <summary>
        /// Register ContentRevisionManagerFactory.
        /// <para> default is DefaultContentRevisionManagerFactory </para>
        /// </summary>
        /// <typeparam name="T">specified ContentRevisionManagerFactory</typeparam>
        /// <example>
        ///   ContentRevisionManagerFactory.Register&lt;MyContentRevisionManagerFactory&gt;();
        /// </example>
        public static void Register<T>() where T : ContentRevisionManagerFactory
        {
            // The constraint accepts any subclass, even one without the public constructors
            // DoGetInstance looks for; such a type yields the default factory, cached under the
            // registered type's key.
            _defaultType = typeof (T);
            Logger.GetInstance(typeof(ContentRevisionManagerFactory)).Info("Registered default " + typeof(ContentRevisionManagerFactory).Name + " type to " + _defaultType, "Register");
        }

        /// <summary>
        /// Get ContentRevisionManagerFactory instance with specified account token.
        /// </summary>
        /// <param name="account">specified account</param>
        /// <returns>default is DefaultContentRevisionManagerFactory</returns>
        public static ContentRevisionManagerFactory GetInstance(Account account)
        {
            try
            {
                // Exceptions stop here after a Fatal log entry, so callers always receive a
                // factory, possibly an uncached default one.
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentRevisionManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }

            Logger.GetInstance(typeof(ContentRevisionManagerFactory)).Info("Initializing " + typeof(DefaultContentRevisionManagerFactory).FullName + "...", "GetInstance");
            return new DefaultContentRevisionManagerFactory(account);
        }

        /// <summary>
        /// Get ContentRevisionManagerFactory instance with specified account id.
        /// </summary>
        /// <param name="accountId">specified account id</param>
        /// <param name="accessToken">specified account access token</param>
        /// <returns>default is DefaultContentRevisionManagerFactory</returns>
        public static ContentRevisionManagerFactory GetInstance(string accountId, string accessToken)
        {
            try
            {
                // A null accountId throws inside DoGetInstance and ends in the fallback below,
                // which builds a default factory whose AccountId stays empty.
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentRevisionManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }

            Logger.GetInstance(typeof(ContentRevisionManagerFactory)).Info("Initializing " + typeof(DefaultContentRevisionManagerFactory).FullName + "...", "GetInstance");
            return new DefaultContentRevisionManagerFactory(accountId, accessToken);
        }

        /// <summary>
        /// Get specified ContentRevisionManagerFactory instance with specified account token.
        /// </summary>
        /// <typeparam name="T">specified ContentRevisionManagerFactory</typeparam>
        /// <param name="account">specified Account</param>
        /// <returns>specified DefaultContentRevisionManagerFactory</returns>
        /// <example>
        ///   ContentRevisionManagerFactory.GetInstance&lt;DefaultContentRevisionManagerFactory&gt;(account);
        /// </example>
        public static ContentRevisionManagerFactory GetInstance<T>(Account account) where T : ContentRevisionManagerFactory
        {
            try
            {
                // Bypasses the registered default: T decides the type to build and is part of the
                // cache key.
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentRevisionManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }

            Logger.GetInstance(typeof(ContentRevisionManagerFactory)).Info("Initializing " + typeof(DefaultContentRevisionManagerFactory).FullName + "...", "GetInstance");
            return new DefaultContentRevisionManagerFactory(account);
        }

        /// <summary>
        /// Get specified ContentRevisionManagerFactory instance with specified account token.
        /// </summary>
        /// <typeparam name="T">specified ContentRevisionManagerFactory</typeparam>
        /// <param name="accountId">specified account id</param>
        /// <param name="accessToken">specified account access token</param>
        /// <returns>specified DefaultContentRevisionManagerFactory</returns>
        /// <example>
        ///   ContentRevisionManagerFactory.GetInstance&lt;DefaultContentRevisionManagerFactory&gt;("com.example.id.1234567890", "&lt;access-token&gt;");
        /// </example>
        public static ContentRevisionManagerFactory GetInstance<T>(string accountId, string accessToken) where T : ContentRevisionManagerFactory
        {
            try
            {
                // T and the id form the key but the token does not, so calls with different tokens
                // for one id share a factory.
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentRevisionManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }

            Logger.GetInstance(typeof(ContentRevisionManagerFactory)).Info("Initializing " + typeof(DefaultContentRevisionManagerFactory).FullName + "...", "GetInstance");
            return new DefaultContentRevisionManagerFactory(accountId, accessToken);
        }

        /// <summary>
        /// One map for both key forms; no code here removes entries, so a stored factory lives for
        /// the rest of the process.
        /// </summary>
        private static Dictionary<string, ContentRevisionManagerFactory> Instances { get; } = new Dictionary<string, ContentRevisionManagerFactory>();
        /// <summary>
        /// Held only around dictionary access; reflection and construction run outside it.
        /// </summary>
        private static readonly object InstancesLock = new object();

        /// <summary>
        /// With this concrete default, DoGetInstance first tries its public constructors and, if
        /// none match, still falls back to DefaultContentRevisionManagerFactory, so the result is
        /// the default factory either way.
        /// </summary>
        private static Type _defaultType = typeof (DefaultContentRevisionManagerFactory);

        private static ContentRevisionManagerFactory DoGetInstance(Type type, Account account)
        {
            // Only the account is checked; the type always comes from typeof, directly or through
            // Register, so it is never null.
            if (null == account)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(ContentRevisionManagerFactory).Name + " instance");
            }

            // Account-based keys use "_account_" and id-based keys use "_id_", so the same account
            // reached both ways yields two factories. The log shows the id through Mask().
            var key = type.FullName + "_account_" + account.GetId();
            ContentRevisionManagerFactory instance = null;
            // First lock-guarded look for an existing factory; a hit skips construction entirely.
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (null == instance)
            {
                Logger.GetInstance(typeof(ContentRevisionManagerFactory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...", "DoGetInstance");

                // Needs a public instance constructor taking exactly an Account; protected or
                // differently typed constructors are not found.
                var c = type.GetConstructor(new[] { typeof(Account) });
                if (null != c)
                {
                    // A throwing constructor surfaces as TargetInvocationException, which is
                    // caught by the calling GetInstance.
                    instance = (ContentRevisionManagerFactory)c.Invoke(new object[] { account });
                }
            }

            // No matching constructor: the default factory is built and then cached under the
            // requested type's key.
            if (null == instance)
            {
                Logger.GetInstance(typeof(ContentRevisionManagerFactory)).Info("Initializing " + typeof(DefaultContentRevisionManagerFactory).FullName + "...", "DoGetInstance");
                instance = new DefaultContentRevisionManagerFactory(account);
            }

            // If another caller stored a factory for this key while this one was building, the
            // stored one is returned and the newly built one is dropped, so every caller shares
            // one instance per key.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
                else
                {
                    instance = Instances[key];
                }
            }
            return instance;
        }

        private static ContentRevisionManagerFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            // A blank but non-null id is accepted; it gives a key ending in "_id_" and a factory
            // with an empty AccountId.
            if (null == type || null == accountId)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(ContentRevisionManagerFactory).Name + " instance");
            }

            // Example: type N.MyManagerFactory with id "abc" gives the key
            // "N.MyManagerFactory_id_abc".
            var key = type.FullName + "_id_" + accountId;
            ContentRevisionManagerFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (null == instance)
            {
                Logger.GetInstance(typeof(ContentRevisionManagerFactory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...", "DoGetInstance");

                // Looks for a public constructor with two string parameters; the token is handed
                // over even when null or blank, and the constructor then keeps the empty default.
                var c = type.GetConstructor(new[] { typeof(string), typeof(string) });
                if (null != c)
                {
                    instance = (ContentRevisionManagerFactory)c.Invoke(new object[] { accountId, accessToken });
                }
            }

            if (null == instance)
            {
                Logger.GetInstance(typeof(ContentRevisionManagerFactory)).Info("Initializing " + typeof(DefaultContentRevisionManagerFactory).FullName + "...", "DoGetInstance");
                instance = new DefaultContentRevisionManagerFactory(accountId, accessToken);
            }

            // Same convergence as in the Account overload, so the token update below reaches the
            // shared factory rather than a discarded one.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
                else
                {
                    instance = Instances[key];
                }
            }

            // This also applies to a cached factory, so the newest token given for an id wins. A null
            // or blank value is skipped.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                instance.AccountToken = accessToken;
            }
            return instance;
        }

        /// <summary>
        /// Get specified ContentRevisionManager.
        /// </summary>
        /// <param name="contentRevisions">The previous catch of the list of content revision</param>
        /// <returns>specified ContentRevisionManager</returns>
        public ContentRevisionManager GetContentRevisionManager(List<ContentRevisionManager.ContentRevisionInfo> contentRevisions)
        {
            // The list goes to the hook unchanged, null included; an exception from the hook is
            // logged at Error level and null is returned, as it is when the hook itself returns
            // null.
            ContentRevisionManager contentRevisionManager = null;
            try
            {
                contentRevisionManager = OnGetContentRevisionManager(contentRevisions);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentRevisionManagerFactory)).Error(e.ToString(), "GetContentRevisionManager");
            }
            return contentRevisionManager;
        }

        /// <summary>
        /// Receives the same list given to GetContentRevisionManager; any exception it throws is
        /// caught there.
        /// </summary>
        protected abstract ContentRevisionManager OnGetContentRevisionManager(List<ContentRevisionManager.ContentRevisionInfo> contentRevisions);
    }
}
