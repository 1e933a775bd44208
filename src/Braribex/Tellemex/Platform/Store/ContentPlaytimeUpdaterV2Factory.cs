/*
 * Keeps one factory per concrete type and account in a static, lock-guarded dictionary, and hands
 * it out through the static GetInstance overloads, each of which delegates to one of two
 * DoGetInstance methods. The type to build comes either from the generic argument or from the type
 * stored by Register. It is created by reflection through a public constructor taking an Account
 * or taking an id and token string pair, and DefaultContentPlaytimeUpdaterV2Factory is used when
 * no such constructor exists. Any exception during lookup is logged and answered with a new
 * default factory that is not cached, so GetInstance never returns null. Subclasses supply the
 * updater through OnGetContentPlaytimeUpdater, which GetContentPlaytimeUpdater wraps so that
 * errors become a null result.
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
    internal abstract class ContentPlaytimeUpdaterV2Factory
    {
        /// <summary>
        /// Set only by the Account constructor; it stays null for factories built from an id and
        /// token, and also when a null Account is passed.
        /// </summary>
        protected Account AccountIdentity { get; }

        /// <summary>
        /// Empty unless the string constructor received a non-blank id; factories built from an
        /// Account leave it empty, since their id appears only in the cache key.
        /// </summary>
        protected string AccountId { get; } = string.Empty;

        /// <summary>
        /// The private setter lets DoGetInstance replace the token on an already cached factory, so
        /// subclasses read the most recent non-blank token rather than only the one given at
        /// construction.
        /// </summary>
        protected string AccountToken { private set; get; } = string.Empty;

        /// <summary>
        /// Blank or null arguments are ignored and the empty-string defaults remain, so these
        /// properties are never null; for example ("42", " ") sets AccountId to "42" and leaves
        /// AccountToken empty.
        /// </summary>
        protected ContentPlaytimeUpdaterV2Factory(string accountId, string accountToken)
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
        /// A null account leaves AccountIdentity null, although DoGetInstance rejects a null
        /// account before it constructs anything.
        /// </summary>
        protected ContentPlaytimeUpdaterV2Factory(Account accountIdentity)
        {
            if (null != accountIdentity)
            {
                AccountIdentity = accountIdentity;
            }
        }

        /// <summary>
        /// Register ContentPlaytimeUpdaterV2Factory.
        /// <para> default is DefaultContentPlaytimeUpdaterV2Factory </para>
        /// </summary>
        /// <typeparam name="T">specified ContentPlaytimeUpdaterV2Factory</typeparam>
        /// <example>
        ///   ContentPlaytimeUpdaterV2Factory.Register&lt;MyContentPlaytimeUpdaterV2Factory&gt;();
        /// </example>
        public static void Register<T>() where T : ContentPlaytimeUpdaterV2Factory
        {
            // Affects only later lookups through the non-generic GetInstance overloads; factories
            // already cached under the previous type's key stay in the dictionary.
            _defaultType = typeof (T);
            Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2Factory)).Info("Registered default " + typeof(ContentPlaytimeUpdaterV2Factory).Name + " type to " + _defaultType, "Register");
        }

        /// <summary>
        /// Get ContentPlaytimeUpdaterV2Factory instance with specified account token.
        /// </summary>
        /// <param name="account">specified account</param>
        /// <returns>default is DefaultContentPlaytimeUpdaterV2Factory</returns>
        public static ContentPlaytimeUpdaterV2Factory GetInstance(Account account)
        {
            // An ArgumentException for a null account, or any reflection or constructor failure,
            // lands in the catch below; the default factory built after it is not added to the
            // cache, so each failing call gets a new one.
            try
            {
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2Factory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }

            Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2Factory)).Info("Initializing " + typeof(DefaultContentPlaytimeUpdaterV2Factory).FullName + "...", "GetInstance");
            return new DefaultContentPlaytimeUpdaterV2Factory(account);
        }

        /// <summary>
        /// Get ContentPlaytimeUpdaterV2Factory instance with specified account id.
        /// </summary>
        /// <param name="accountId">specified account id</param>
        /// <param name="accessToken">specified account access token</param>
        /// <returns>default is DefaultContentPlaytimeUpdaterV2Factory</returns>
        public static ContentPlaytimeUpdaterV2Factory GetInstance(string accountId, string accessToken)
        {
            // A null accountId makes DoGetInstance throw; the catch logs it, and the fallback
            // below builds a default factory whose AccountId stays empty and which is not cached.
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2Factory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }

            Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2Factory)).Info("Initializing " + typeof(DefaultContentPlaytimeUpdaterV2Factory).FullName + "...", "GetInstance");
            return new DefaultContentPlaytimeUpdaterV2Factory(accountId, accessToken);
        }

        /// <summary>
        /// Get specified ContentPlaytimeUpdaterV2Factory instance with specified account token.
        /// </summary>
        /// <typeparam name="T">specified ContentPlaytimeUpdaterV2Factory</typeparam>
        /// <param name="account">specified Account</param>
        /// <returns>specified DefaultContentPlaytimeUpdaterV2Factory</returns>
        /// <example>
        ///   ContentPlaytimeUpdaterV2Factory.GetInstance&lt;DefaultContentPlaytimeUpdaterV2Factory&gt;(account);
        /// </example>
        public static ContentPlaytimeUpdaterV2Factory GetInstance<T>(Account account) where T : ContentPlaytimeUpdaterV2Factory
        {
            try
            {
                // The registered default is ignored here; T alone decides both the constructed
                // type and the cache key.
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2Factory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }

            Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2Factory)).Info("Initializing " + typeof(DefaultContentPlaytimeUpdaterV2Factory).FullName + "...", "GetInstance");
            return new DefaultContentPlaytimeUpdaterV2Factory(account);
        }

        /// <summary>
        /// Get specified ContentPlaytimeUpdaterV2Factory instance with specified account token.
        /// </summary>
        /// <typeparam name="T">specified ContentPlaytimeUpdaterV2Factory</typeparam>
        /// <param name="accountId">specified account id</param>
        /// <param name="accessToken">specified account access token</param>
        /// <returns>specified DefaultContentPlaytimeUpdaterV2Factory</returns>
        /// <example>
        ///   ContentPlaytimeUpdaterV2Factory.GetInstance&lt;DefaultContentPlaytimeUpdaterV2Factory&gt;("com.example.id.1234567890", "&lt;access-token&gt;");
        /// </example>
        public static ContentPlaytimeUpdaterV2Factory GetInstance<T>(string accountId, string accessToken) where T : ContentPlaytimeUpdaterV2Factory
        {
            try
            {
                // The token is not part of the key, so calls with different tokens for one id and
                // T share a factory.
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2Factory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }

            Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2Factory)).Info("Initializing " + typeof(DefaultContentPlaytimeUpdaterV2Factory).FullName + "...", "GetInstance");
            return new DefaultContentPlaytimeUpdaterV2Factory(accountId, accessToken);
        }

        /// <summary>
        /// Holds both account-keyed and id-keyed entries; nothing in this class removes entries, so
        /// each stored factory lives for the rest of the process.
        /// </summary>
        private static Dictionary<string, ContentPlaytimeUpdaterV2Factory> Instances { get; } = new Dictionary<string, ContentPlaytimeUpdaterV2Factory>();
        /// <summary>
        /// Guards every read and write of Instances; reflection and construction run outside it.
        /// </summary>
        private static readonly object InstancesLock = new object();

        /// <summary>
        /// Starts as this abstract type, whose constructors are protected and so are not found by
        /// the public-only GetConstructor lookup; until Register runs, every lookup falls through
        /// to DefaultContentPlaytimeUpdaterV2Factory.
        /// </summary>
        private static Type _defaultType = typeof (ContentPlaytimeUpdaterV2Factory);

        private static ContentPlaytimeUpdaterV2Factory DoGetInstance(Type type, Account account)
        {
            if (null == account)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(ContentPlaytimeUpdaterV2Factory).Name + " instance");
            }

            // Example: type N.MyFactory and an account whose GetId() returns "42" give the key
            // "N.MyFactory_account_42".
            var key = type.FullName + "_account_" + account.GetId();
            ContentPlaytimeUpdaterV2Factory instance = null;
            // The lock covers only the lookup, so two callers missing at once can each build a
            // factory; the later ContainsKey check keeps the first one stored.
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (null == instance)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2Factory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...", "DoGetInstance");

                // Matches only a public instance constructor with exactly one Account parameter; a
                // subclass with a different signature is skipped in favour of the default factory.
                var c = type.GetConstructor(new[] { typeof(Account) });
                if (null != c)
                {
                    // A throwing constructor surfaces as TargetInvocationException, which
                    // propagates to GetInstance and triggers its uncached fallback.
                    instance = (ContentPlaytimeUpdaterV2Factory)c.Invoke(new object[] { account });
                }
            }

            // Reached when the type has no matching public constructor; the default factory is
            // then cached under the requested type's key, so later calls for that type get it too.
            if (null == instance)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2Factory)).Info("Initializing " + typeof(DefaultContentPlaytimeUpdaterV2Factory).FullName + "...", "DoGetInstance");
                instance = new DefaultContentPlaytimeUpdaterV2Factory(account);
            }

            // Re-checks the key because another caller may have stored a factory since the first
            // lookup.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }
            return instance;
        }

        private static ContentPlaytimeUpdaterV2Factory DoGetInstance(Type type, string accountId, string accessToken)
        {
            // Unlike the Account overload, type is checked too; an empty or blank id is accepted
            // and yields a key ending in "_id_".
            if (null == type || null == accountId)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(ContentPlaytimeUpdaterV2Factory).Name + " instance");
            }

            // Example: type N.MyFactory and id "42" give "N.MyFactory_id_42".
            var key = type.FullName + "_id_" + accountId;
            ContentPlaytimeUpdaterV2Factory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (null == instance)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2Factory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...", "DoGetInstance");

                // Requires a public (string, string) constructor; the token is passed as given,
                // null included.
                var c = type.GetConstructor(new[] { typeof(string), typeof(string) });
                if (null != c)
                {
                    instance = (ContentPlaytimeUpdaterV2Factory)c.Invoke(new object[] { accountId, accessToken });
                }
            }

            if (null == instance)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2Factory)).Info("Initializing " + typeof(DefaultContentPlaytimeUpdaterV2Factory).FullName + "...", "DoGetInstance");
                instance = new DefaultContentPlaytimeUpdaterV2Factory(accountId, accessToken);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            // This also runs for cached instances, so the latest token passed for an id replaces
            // the earlier one. Like the constructor, it skips a null or blank value.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                instance.AccountToken = accessToken;
            }
            return instance;
        }

        /// <summary>
        /// Get specified ContentPlaytimeUpdaterV2.
        /// </summary>
        /// <returns>specified ContentPlaytimeUpdaterV2</returns>
        public ContentPlaytimeUpdaterV2 GetContentPlaytimeUpdater()
        {
            // Errors from the subclass hook are logged at Error level and become a null result, as
            // does a hook that returns null, so callers must check for null.
            ContentPlaytimeUpdaterV2 contentPlaytimeUpdater = null;
            try
            {
                contentPlaytimeUpdater = OnGetContentPlaytimeUpdater();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2Factory)).Error(e.ToString(), "GetContentPlaytimeUpdater");
            }
            return contentPlaytimeUpdater;
        }

        /// <summary>
        /// Called only through GetContentPlaytimeUpdater; depending on which constructor built the
        /// factory, either AccountIdentity or AccountId and AccountToken are filled.
        /// </summary>
        protected abstract ContentPlaytimeUpdaterV2 OnGetContentPlaytimeUpdater();
    }
}
