/*
 * Keeps one licensing-factory object per concrete factory type and account, so repeated calls for
 * the same account get the same object back. The static GetInstance overloads pick a type, which
 * is either the registered default or T, and pass it to one of two DoGetInstance paths. One path
 * is keyed by an Account object and the other by an id and token. Each path looks its key up in a
 * dictionary shared by all callers under a lock. On a miss it builds the object through a public
 * constructor found by reflection, falls back to DefaultContentLicensingManagerV2Factory, and
 * stores the result. Subclasses build the manager itself in OnGetContentLicensingManager, which
 * GetContentLicensingManager wraps.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract class ContentLicensingManagerV2Factory
    {
        /// <summary>
        /// Subclasses implement this to build the manager from AccountIdentity or from AccountId
        /// and AccountToken, whichever their constructor filled. Anything thrown here is logged and
        /// turned into a null result by GetContentLicensingManager.
        /// </summary>
        protected abstract ContentLicensingManagerV2 OnGetContentLicensingManager();

        /// <summary>
        /// Only the Account constructor sets this, so it stays null on factories built from an id
        /// and token.
        /// </summary>
        protected Braribex.Tellemex.Platform.Identity.Account AccountIdentity { get; }

        /// <summary>
        /// Never null: it stays empty when the id was missing or blank, and it is always empty on
        /// factories built from an Account.
        /// </summary>
        protected string AccountId { get; } = string.Empty;

        /// <summary>
        /// The private setter lets DoGetInstance replace the token on an instance that is already
        /// cached.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;

        protected ContentLicensingManagerV2Factory(string accountId, string accountToken)
        {
            // Null, empty or whitespace-only values keep the empty defaults rather than being
            // stored.
            if (!string.IsNullOrWhiteSpace(accountId))
            {
                AccountId = accountId;
            }

            if (!string.IsNullOrWhiteSpace(accountToken))
            {
                AccountToken = accountToken;
            }
        }

        protected ContentLicensingManagerV2Factory(Braribex.Tellemex.Platform.Identity.Account accountIdentity)
        {
            // A null account is accepted quietly and leaves AccountIdentity null.
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        /// <summary>
        /// Register your own type of ContentLicensingManagerV2Factory
        /// </summary>
        public static void Register<T>()
            where T : ContentLicensingManagerV2Factory
        {
            // Only the non-generic GetInstance overloads read this field. Entries already cached
            // under the previous type's name stay in Instances, and later default lookups use keys
            // built from the new type's name.
            _defaultType = typeof(T);
            Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentLicensingManagerV2Factory)).Info("Registered default " + typeof(ContentLicensingManagerV2Factory).Name + " type to " + _defaultType, "Register");
        }

        /// <summary>
        /// This dictionary is shared by every subclass and account for the life of the process.
        /// Nothing in this class removes entries.
        /// </summary>
        private static Dictionary<string, ContentLicensingManagerV2Factory> Instances { get; } = new Dictionary<string, ContentLicensingManagerV2Factory>();
        /// <summary>
        /// Every read and write of Instances happens under this lock, but the objects themselves
        /// are constructed outside it.
        /// </summary>
        private static readonly object InstancesLock = new object();

        /// <summary>
        /// The non-generic overloads use this type until Register replaces it.
        /// </summary>
        private static Type _defaultType = typeof(Braribex.Tellemex.Platform.Store.DefaultContentLicensingManagerV2Factory); // Set default type

        public static ContentLicensingManagerV2Factory GetInstance(Braribex.Tellemex.Platform.Identity.Account account)
        {
            try
            {
                // A null account makes DoGetInstance throw ArgumentException. Any constructor
                // failure also surfaces as an exception, and both land in the catch below.
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentLicensingManagerV2Factory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }

            Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentLicensingManagerV2Factory)).Info("Initializing " + typeof(Braribex.Tellemex.Platform.Store.DefaultContentLicensingManagerV2Factory).FullName + "...", "GetInstance");

            // This fallback is not stored in Instances, so every failing call gets a fresh object.
            // It is built from the same account, even when that account is null.
            return new DefaultContentLicensingManagerV2Factory(account);
        }

        public static ContentLicensingManagerV2Factory GetInstance(string accountId, string accessToken)
        {
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentLicensingManagerV2Factory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }

            Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentLicensingManagerV2Factory)).Info("Initializing " + typeof(Braribex.Tellemex.Platform.Store.DefaultContentLicensingManagerV2Factory).FullName + "...", "GetInstance");

            // Like the Account overload, this fallback is uncached and receives the id and token
            // exactly as passed, null included.
            return new DefaultContentLicensingManagerV2Factory(accountId, accessToken);
        }

        internal static ContentLicensingManagerV2Factory GetInstance(Braribex.Tellemex.Platform.Identity.AccountProxy accountProxy)
        {
            // A null proxy, or a proxy whose GetAccount returns null, goes down the id and token
            // path. With a null proxy the id is null, DoGetInstance throws, and the caller gets an
            // uncached default factory.
            Braribex.Tellemex.Platform.Identity.Account account = accountProxy?.GetAccount();
            return account == null ? GetInstance(accountProxy?.GetId(), accountProxy?.GetAccessToken()) : GetInstance(account);
        }

        public static ContentLicensingManagerV2Factory GetInstance<T>(Braribex.Tellemex.Platform.Identity.Account account)
            where T : ContentLicensingManagerV2Factory
        {
            try
            {
                // T replaces _defaultType for this call only. The cache key uses T's full name, so
                // T and the default type never share an entry.
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentLicensingManagerV2Factory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }

            Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentLicensingManagerV2Factory)).Info("Initializing " + typeof(Braribex.Tellemex.Platform.Store.DefaultContentLicensingManagerV2Factory).FullName + "...", "GetInstance");

            return new DefaultContentLicensingManagerV2Factory(account);
        }

        public static ContentLicensingManagerV2Factory GetInstance<T>(string accountId, string accessToken)
            where T : ContentLicensingManagerV2Factory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentLicensingManagerV2Factory)).Fatal("Instance initialization error: " + e, "GetInstance");
            }

            Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentLicensingManagerV2Factory)).Info("Initializing " + typeof(Braribex.Tellemex.Platform.Store.DefaultContentLicensingManagerV2Factory).FullName + "...", "GetInstance");

            return new DefaultContentLicensingManagerV2Factory(accountId, accessToken);
        }

        internal static ContentLicensingManagerV2Factory GetInstance<T>(Braribex.Tellemex.Platform.Identity.AccountProxy accountProxy)
            where T : ContentLicensingManagerV2Factory
        {
            Braribex.Tellemex.Platform.Identity.Account account = accountProxy?.GetAccount();
            return account == null ? GetInstance<T>(accountProxy?.GetId(), accountProxy?.GetAccessToken()) : GetInstance<T>(account);
        }

        private static ContentLicensingManagerV2Factory DoGetInstance(Type type, Braribex.Tellemex.Platform.Identity.Account account)
        {
            // The type is not checked here. Callers pass either typeof(T) or _defaultType, and
            // _defaultType is only ever assigned a typeof value.
            if (account == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(ContentLicensingManagerV2Factory).Name + " instance");
            }

            // For the default type and an account whose GetId returns "42", the key is
            // "Braribex.Tellemex.Platform.Store.DefaultContentLicensingManagerV2Factory_account_42".
            // The id path would build "..._id_42" instead.
            string key = type.FullName + "_account_" + account.GetId();
            ContentLicensingManagerV2Factory instance = null;

            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (instance == null)
            {
                // The id passes through Mask before it reaches the log.
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentLicensingManagerV2Factory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...", "DoGetInstance");

                // GetConstructor searches only public instance constructors, and this one must
                // take exactly one Account. If the type has no such constructor, ctr is null.
                ConstructorInfo ctr = type.GetConstructor(new[]
                {
                    typeof(Braribex.Tellemex.Platform.Identity.Account)
                });

                if (ctr != null)
                {
                    // An exception thrown inside the constructor comes back wrapped in a
                    // TargetInvocationException. It propagates to the GetInstance catch.
                    instance = (ContentLicensingManagerV2Factory)ctr.Invoke(new object[]
                    {
                        account
                    });
                }
            }

            // This branch runs when the type has no matching public constructor. The default
            // factory is then cached under this type's key, so later calls for the same type and
            // account return it.
            if (instance == null)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentLicensingManagerV2Factory)).Info("Initializing " + typeof(Braribex.Tellemex.Platform.Store.DefaultContentLicensingManagerV2Factory).FullName + "...", "DoGetInstance");
                instance = new DefaultContentLicensingManagerV2Factory(account);
            }

            lock (InstancesLock)
            {
                // The lock was released during construction, so the key is checked again before
                // Add, which throws on a duplicate key. If another call stored an entry first,
                // that entry is kept, and this call still returns the object it built.
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            return instance;
        }

        private static ContentLicensingManagerV2Factory DoGetInstance(Type type, string accountId, string accessToken)
        {
            // Unlike the Account path, this path checks the type. A null id is rejected, but a
            // null token is allowed through.
            if (type == null || accountId == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(ContentLicensingManagerV2Factory).Name + " instance");
            }

            // A key such as "..._id_42" never matches the "_account_" key for the same id, so the
            // two lookup paths keep separate instances.
            string key = type.FullName + "_id_" + accountId;
            ContentLicensingManagerV2Factory instance = null;

            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key))
                {
                    instance = Instances[key];
                }
            }

            if (instance == null)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentLicensingManagerV2Factory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...", "DoGetInstance");

                ConstructorInfo ctr = type.GetConstructor(new[]
                {
                    typeof(string),
                    typeof(string)
                });

                if (ctr != null)
                {
                    instance = (ContentLicensingManagerV2Factory)ctr.Invoke(new object[]
                    {
                        accountId,
                        accessToken
                    });
                }
            }

            if (instance == null)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentLicensingManagerV2Factory)).Info("Initializing " + typeof(Braribex.Tellemex.Platform.Store.DefaultContentLicensingManagerV2Factory).FullName + "...", "DoGetInstance");
                instance = new DefaultContentLicensingManagerV2Factory(accountId, accessToken);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            // This also runs for cached instances, so every holder sees the newest token. Unlike
            // the constructor, it stores a null or blank token as well.
            instance.AccountToken = accessToken;

            return instance;
        }

        public ContentLicensingManagerV2 GetContentLicensingManager()
        {
            ContentLicensingManagerV2 manager = null;

            try
            {
                // The result is null if the subclass throws, after the error is logged, and also
                // if the subclass returns null. Callers must check for null.
                manager = OnGetContentLicensingManager();
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentLicensingManagerV2Factory)).Error(e.ToString(), "GetContentLicensingManager");
            }

            return manager;
        }
    }
}
