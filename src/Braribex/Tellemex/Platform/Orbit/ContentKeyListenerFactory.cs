using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Identity;
using System;
using System.Collections.Generic;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Orbit
{
    /// <summary>
    /// Factories are cached per type and per account, built either from an Account or from an id
    /// and token; the two forms use different cache keys.
    /// </summary>
    internal abstract class ContentKeyListenerFactory
    {
        /// <summary>
        /// Stays null when the factory is built from an id and token, so OnGetContentKeyListener
        /// can test it to pick the account form.
        /// </summary>
        protected Account AccountIdentity { get; }
        /// <summary>
        /// Null or blank constructor arguments leave these as empty strings, not null.
        /// </summary>
        protected string AccountId { get; } = string.Empty;
        /// <summary>
        /// Settable so that DoGetInstance can refresh the token on a cached factory.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;
        protected ContentKeyListenerFactory(string accountId, string accountToken)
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

        protected ContentKeyListenerFactory(Account accountIdentity)
        {
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        private static readonly Dictionary<string, ContentKeyListenerFactory> Instances = new Dictionary<string, ContentKeyListenerFactory>();
        private static readonly object InstancesLock = new object();
        private static Type _defaultType = typeof(DefaultContentKeyListenerFactory);
        public static void Register<T>() where T : ContentKeyListenerFactory
        {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(ContentKeyListenerFactory)).Info("Registered default " + typeof(ContentKeyListenerFactory).Name + " type to " + _defaultType, "Register");
        }

        protected abstract ContentKeyListener OnGetContentKeyListener();

        /// <summary>
        /// A null account makes DoGetInstance throw; the catch then returns an uncached default
        /// factory with no account, whose id and token stay empty.
        /// </summary>
        public static ContentKeyListenerFactory GetInstance(Account account)
        {
            try
            {
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyListenerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(ContentKeyListenerFactory)).Info("Initializing " + typeof(ContentKeyListenerFactory).FullName + "...", "GetInstance");
                return new DefaultContentKeyListenerFactory(account);
            }
        }

        /// <summary>
        /// A null accountId ends the same way, in an uncached default factory built from the given
        /// values.
        /// </summary>
        public static ContentKeyListenerFactory GetInstance(string accountId, string accessToken)
        {
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyListenerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(ContentKeyListenerFactory)).Info("Initializing " + typeof(DefaultContentKeyListenerFactory).FullName + "...", "GetInstance");
                return new DefaultContentKeyListenerFactory(accountId, accessToken);
            }
        }

        public static ContentKeyListenerFactory GetInstance<T>(Account account) where T : ContentKeyListenerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyListenerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(ContentKeyListenerFactory)).Info("Initializing " + typeof(DefaultContentKeyListenerFactory).FullName + "...", "GetInstance");
                return new DefaultContentKeyListenerFactory(account);
            }
        }

        public static ContentKeyListenerFactory GetInstance<T>(string accountId, string accessToken) where T : ContentKeyListenerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyListenerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(ContentKeyListenerFactory)).Info("Initializing " + typeof(DefaultContentKeyListenerFactory).FullName + "...", "GetInstance");
                return new DefaultContentKeyListenerFactory(accountId, accessToken);
            }
        }

        private static ContentKeyListenerFactory DoGetInstance(Type type, Account account)
        {
            if (account == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(ContentKeyListenerFactory).Name + " instance");
            }
            // The key is the type name, "_account_" and the id. A cached factory keeps the
            // Account it was first built with.
            var id = type.FullName + "_account_" + account.GetId();
            ContentKeyListenerFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(id))
                {
                    instance = Instances[id];
                }
            }
            if (instance == null)
            {
                Logger.GetInstance(typeof(ContentKeyListenerFactory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...", "DoGetInstance");
                // The type needs a public constructor taking an Account; otherwise the default
                // factory is cached under this key.
                var constructor = type.GetConstructor(new[] { typeof(Account) });
                if (constructor != null)
                {
                    instance = (ContentKeyListenerFactory)constructor.Invoke(new object[] { account });
                }
            }
            if (instance == null)
            {
                Logger.GetInstance(typeof(ContentKeyListenerFactory)).Info("Initializing " + typeof(DefaultContentKeyListenerFactory).FullName + "...", "DoGetInstance");
                instance = new DefaultContentKeyListenerFactory(account);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(id))
                {
                    Instances.Add(id, instance);
                }
            }

            return instance;
        }

        private static ContentKeyListenerFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            // accessToken may be null here; only type and accountId are required.
            if (type == null || accountId == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(ContentKeyListenerFactory).Name + " instance");
            }
            // The "_id_" part keeps this key apart from the Account-based key for the same id.
            var id = type.FullName + "_id_" + accountId;
            ContentKeyListenerFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(id))
                {
                    instance = Instances[id];
                }
            }
            if (instance == null)
            {
                Logger.GetInstance(typeof(ContentKeyListenerFactory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...", "DoGetInstance");
                var constructor = type.GetConstructor(new[] { typeof(string), typeof(string) });
                if (constructor != null)
                {
                    instance = (ContentKeyListenerFactory)constructor.Invoke(new object[] { accountId, accessToken });
                }
            }
            if (instance == null)
            {
                Logger.GetInstance(typeof(ContentKeyListenerFactory)).Info("Initializing " + typeof(DefaultContentKeyListenerFactory).FullName + "...", "DoGetInstance");
                instance = new DefaultContentKeyListenerFactory(accountId, accessToken);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(id))
                {
                    Instances.Add(id, instance);
                }
            }

            // This also runs on cache hits, so the newest token replaces the stored one for every
            // holder of this factory. A null token is stored as null, unlike in the constructor.
            instance.AccountToken = accessToken;

            return instance;
        }

        /// <summary>
        /// Returns null if the subclass throws; the exception is only logged.
        /// </summary>
        public ContentKeyListener GetContentKeyListener()
        {
            ContentKeyListener listener = null;
            try
            {
                listener = OnGetContentKeyListener();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyListenerFactory)).Error(e.ToString(), "GetContentKeyListener");
            }
            return listener;
        }
    }
}
