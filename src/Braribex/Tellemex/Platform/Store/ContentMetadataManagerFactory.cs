/*
 * Keeps one metadata-factory object per factory type and account, so callers asking again for the
 * same account share one object. GetInstance picks a type, either the registered default or T, and
 * calls the DoGetInstance path that matches its arguments. That path checks a process-wide
 * dictionary under a lock and builds a missing object by reflection. If that fails, it uses
 * DefaultContentMetadataManagerFactory, then caches the result. GetContentMetadataManager passes a
 * list of application ids to the subclass hook OnGetContentMetadataManager and absorbs its
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract class ContentMetadataManagerFactory
    {
        /// <summary>
        /// The applicationIds list reaches this hook unchanged from GetContentMetadataManager.
        /// Nothing here checks it for null or empty.
        /// </summary>
        protected abstract ContentMetadataManager OnGetContentMetadataManager(List<string> applicationIds);

        /// <summary>
        /// This stays null unless the Account constructor was used with a non-null account.
        /// </summary>
        protected Braribex.Tellemex.Platform.Identity.Account AccountIdentity { get; }

        /// <summary>
        /// Factories built from an Account leave this empty. A missing or blank id also leaves it
        /// empty, never null.
        /// </summary>
        protected string AccountId { get; } = string.Empty;

        /// <summary>
        /// DoGetInstance uses the private setter to give a cached factory a newer token.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;

        protected ContentMetadataManagerFactory(string accountId, string accountToken)
        {
            if (!string.IsNullOrWhiteSpace(accountId))
            {
                AccountId = accountId;
            }

            // A blank token is dropped here, so AccountToken reads as empty instead.
            if (!string.IsNullOrWhiteSpace(accountToken))
            {
                AccountToken = accountToken;
            }
        }

        protected ContentMetadataManagerFactory(Braribex.Tellemex.Platform.Identity.Account accountIdentity)
        {
            // A null account is not an error here; AccountIdentity simply remains null.
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        /// <summary>
        /// Register your own type of ContentMetadataManagerFactory
        /// </summary>
        public static void Register<T>()
            where T : ContentMetadataManagerFactory
        {
            // The new type affects only later non-generic GetInstance calls. Factories cached
            // under the old type's key are kept and are no longer reached through those overloads.
            _defaultType = typeof(T);
            Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentMetadataManagerFactory)).Info("Registered default " + typeof(ContentMetadataManagerFactory).Name + " type to " + _defaultType, "Register");
        }

        /// <summary>
        /// All subclasses and accounts share this cache, and nothing in this class takes entries
        /// out of it.
        /// </summary>
        private static Dictionary<string, ContentMetadataManagerFactory> Instances { get; } = new Dictionary<string, ContentMetadataManagerFactory>();
        /// <summary>
        /// Lookups and inserts on Instances are serialized by this lock, while construction runs
        /// unlocked between them.
        /// </summary>
        private static readonly object InstancesLock = new object();

        private static Type _defaultType = typeof(Braribex.Tellemex.Platform.Store.DefaultContentMetadataManagerFactory); // Set default type

        public static ContentMetadataManagerFactory GetInstance(Braribex.Tellemex.Platform.Identity.Account account)
        {
            try
            {
                // If this throws, for example on a null account or a failing constructor, the
                // catch logs a Fatal entry and control falls through to the fallback below.
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentMetadataManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }

            Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentMetadataManagerFactory)).Info("Initializing " + typeof(Braribex.Tellemex.Platform.Store.DefaultContentMetadataManagerFactory).FullName + "...", "GetInstance");

            // The fallback is built fresh on every failure and is never put in Instances.
            return new DefaultContentMetadataManagerFactory(account);
        }

        public static ContentMetadataManagerFactory GetInstance(string accountId, string accessToken)
        {
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentMetadataManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }

            Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentMetadataManagerFactory)).Info("Initializing " + typeof(Braribex.Tellemex.Platform.Store.DefaultContentMetadataManagerFactory).FullName + "...", "GetInstance");

            // The id and token are passed on as given, even when the id is null, which is the case
            // that made DoGetInstance throw.
            return new DefaultContentMetadataManagerFactory(accountId, accessToken);
        }

        public static ContentMetadataManagerFactory GetInstance<T>(Braribex.Tellemex.Platform.Identity.Account account)
            where T : ContentMetadataManagerFactory
        {
            try
            {
                // The key uses T's full name, so instances built for T are cached apart from those
                // of the default type.
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentMetadataManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }

            Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentMetadataManagerFactory)).Info("Initializing " + typeof(Braribex.Tellemex.Platform.Store.DefaultContentMetadataManagerFactory).FullName + "...", "GetInstance");

            return new DefaultContentMetadataManagerFactory(account);
        }

        public static ContentMetadataManagerFactory GetInstance<T>(string accountId, string accessToken)
            where T : ContentMetadataManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentMetadataManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }

            Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentMetadataManagerFactory)).Info("Initializing " + typeof(Braribex.Tellemex.Platform.Store.DefaultContentMetadataManagerFactory).FullName + "...", "GetInstance");

            return new DefaultContentMetadataManagerFactory(accountId, accessToken);
        }

        private static ContentMetadataManagerFactory DoGetInstance(Type type, Braribex.Tellemex.Platform.Identity.Account account)
        {
            // Only the account is checked; the type comes from typeof(T) or _defaultType.
            if (account == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(ContentMetadataManagerFactory).Name + " instance");
            }

            // The key combines the type name, the lookup path and the id. An Account and a
            // plain id for the same user therefore map to different instances.
            string key = type.FullName + "_account_" + account.GetId();
            ContentMetadataManagerFactory instance = null;

            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (instance == null)
            {
                // Mask is applied to the id before it is written to the log.
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentMetadataManagerFactory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...", "DoGetInstance");

                // The type needs a public constructor with a single Account parameter; without
                // one, ctr stays null.
                ConstructorInfo ctr = type.GetConstructor(new[]
                {
                    typeof(Braribex.Tellemex.Platform.Identity.Account)
                });

                if (ctr != null)
                {
                    // If the constructor throws, reflection wraps the exception and it reaches the
                    // GetInstance catch.
                    instance = (ContentMetadataManagerFactory)ctr.Invoke(new object[]
                    {
                        account
                    });
                }
            }

            // Reached when no matching public constructor exists. The default factory built here
            // is cached under the requested type's key.
            if (instance == null)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentMetadataManagerFactory)).Info("Initializing " + typeof(Braribex.Tellemex.Platform.Store.DefaultContentMetadataManagerFactory).FullName + "...", "DoGetInstance");
                instance = new DefaultContentMetadataManagerFactory(account);
            }

            lock (InstancesLock)
            {
                // The key is checked again because the lock was dropped while the object was
                // built, and Add throws on duplicates. An entry stored meanwhile by another call
                // wins the cache, and this call still returns its own object.
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            return instance;
        }

        private static ContentMetadataManagerFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            // A null id is rejected here, while a null token passes and is handled further down.
            if (type == null || accountId == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(ContentMetadataManagerFactory).Name + " instance");
            }

            // With the default type and id "42", the key is
            // "Braribex.Tellemex.Platform.Store.DefaultContentMetadataManagerFactory_id_42".
            string key = type.FullName + "_id_" + accountId;
            ContentMetadataManagerFactory instance = null;

            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (instance == null)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentMetadataManagerFactory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...", "DoGetInstance");

                ConstructorInfo ctr = type.GetConstructor(new[]
                {
                    typeof(string),
                    typeof(string)
                });

                if (ctr != null)
                {
                    // The id and token are passed in declaration order to the two-string
                    // constructor, whose own handling of blank values decides what is stored.
                    instance = (ContentMetadataManagerFactory)ctr.Invoke(new object[]
                    {
                        accountId,
                        accessToken
                    });
                }
            }

            if (instance == null)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentMetadataManagerFactory)).Info("Initializing " + typeof(Braribex.Tellemex.Platform.Store.DefaultContentMetadataManagerFactory).FullName + "...", "DoGetInstance");
                instance = new DefaultContentMetadataManagerFactory(accountId, accessToken);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            // This is applied to cached instances too, so every caller sharing this instance sees
            // the latest token. A null or blank token is skipped, as in the constructor.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                instance.AccountToken = accessToken;
            }

            return instance;
        }

        public ContentMetadataManager GetContentMetadataManager(List<string> applicationIds)
        {
            ContentMetadataManager manager = null;

            try
            {
                // Exceptions from the hook are logged at Error level and yield null. A null
                // returned by the hook is passed through the same way, so callers must check the
                // result.
                manager = OnGetContentMetadataManager(applicationIds);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentMetadataManagerFactory)).Error(e.ToString(), "GetContentMetadataManager");
            }

            return manager;
        }
    }
}
