/*
 * Caches notification manager factories per concrete factory type and account, and builds each one
 * by reflection through a public constructor taking an Account or an (id, token) pair. When no
 * such constructor exists, the code falls back to DefaultNotificationManagerFactory. Callers
 * either name the type through the generic GetInstance overloads or get the type last set by
 * Register, which starts as DefaultNotificationManagerFactory. A static dictionary, guarded by one
 * lock, holds the instances. A failed lookup is logged and answered with a fresh, uncached default
 * factory instead of an exception. Each factory then produces a NotificationManager through the
 * subclass hook, and any exception from that hook becomes null.
 */
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Log;
using System;
using System.Collections.Generic;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Subclasses implement OnGetNotificationManager and expose public constructors with (Account)
    /// or (string, string) parameters. Type.GetConstructor(Type[]) finds only public instance
    /// constructors, so a subclass with only protected ones is replaced by the default factory.
    /// </summary>
    internal abstract class NotificationManagerFactory
    {
        /// <summary>
        /// Keys are "&lt;type full name&gt;_account_&lt;id&gt;" or "&lt;type full
        /// name&gt;_id_&lt;id&gt;". An Account lookup and an id lookup for the same user
        /// never share an entry.
        /// </summary>
        private static Dictionary<string, NotificationManagerFactory> Instances { get; } = new Dictionary<string, NotificationManagerFactory>();

        /// <summary>
        /// Dictionary is not thread-safe, so every read and write of Instances goes through this
        /// one lock.
        /// </summary>
        private static readonly object InstancesLock = new object();

        /// <summary>
        /// Read by the non-generic GetInstance overloads. Register overwrites it without taking
        /// InstancesLock.
        /// </summary>
        private static Type _defaultType = typeof(DefaultNotificationManagerFactory);

        /// <summary>
        /// Set only by the Account constructor with a non-null account, so it is null for factories
        /// built from an id and token.
        /// </summary>
        protected Account AccountIdentity { get; }
        /// <summary>
        /// Blank constructor arguments leave these as empty strings.
        /// </summary>
        protected string AccountId { get; } = string.Empty;
        /// <summary>
        /// The private setter lets DoGetInstance replace the token on an already cached instance.
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;

        /// <summary>
        /// For example, accountId "  " leaves AccountId empty, while a null or blank token keeps
        /// AccountToken empty.
        /// </summary>
        protected NotificationManagerFactory(string accountId, string accountToken)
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
        /// A null account leaves AccountIdentity null. AccountId and AccountToken stay empty here
        /// either way.
        /// </summary>
        protected NotificationManagerFactory(Account accountIdentity)
        {
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        /// <summary>
        /// Exceptions thrown here are caught and logged by GetNotificationManager.
        /// </summary>
        protected abstract NotificationManager OnGetNotificationManager();

        /// <summary>
        /// Affects only later non-generic lookups. Entries cached under the previous type stay in
        /// Instances because the type name is part of every key.
        /// </summary>
        public static void Register<T>()
            where T : NotificationManagerFactory
        {
            _defaultType = typeof(T);

            Logger.GetInstance(typeof(NotificationManagerFactory)).Info(
                $"Registered default {typeof(NotificationManagerFactory).Name} type to {_defaultType}",
                nameof(Register)
            );
        }

        /// <summary>
        /// Any exception from DoGetInstance ends up here. This includes the ArgumentException for a
        /// null account and a constructor failure wrapped by Invoke in TargetInvocationException.
        /// </summary>
        public static NotificationManagerFactory GetInstance(Account account)
        {
            try
            {
                return DoGetInstance(_defaultType, account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(NotificationManagerFactory)).Fatal(
                    "Instance initialization error: " + e,
                    nameof(GetInstance)
                );
                Logger.GetInstance(typeof(NotificationManagerFactory)).Info(
                    "Initializing " + typeof(DefaultNotificationManagerFactory).FullName + "...",
                    nameof(GetInstance)
                );

                // This fallback is never added to Instances, so each failing call builds a new
                // one.
                return new DefaultNotificationManagerFactory(account);
            }
        }

        /// <summary>
        /// A null accountId throws inside DoGetInstance and lands in the fallback, where the
        /// default factory keeps AccountId empty.
        /// </summary>
        public static NotificationManagerFactory GetInstance(string accountId, string accessToken)
        {
            try
            {
                return DoGetInstance(_defaultType, accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(NotificationManagerFactory)).Fatal(
                    "Instance initialization error: " + e,
                    nameof(GetInstance)
                );
                Logger.GetInstance(typeof(NotificationManagerFactory)).Info(
                    "Initializing " + typeof(DefaultNotificationManagerFactory).FullName + "...",
                    nameof(GetInstance)
                );

                return new DefaultNotificationManagerFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// Uses T directly and ignores the type chosen by Register.
        /// </summary>
        public static NotificationManagerFactory GetInstance<T>(Account account)
            where T : NotificationManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(NotificationManagerFactory)).Fatal(
                    "Instance initialization error: " + e,
                    nameof(GetInstance)
                );
                Logger.GetInstance(typeof(NotificationManagerFactory)).Info(
                    "Initializing " + typeof(DefaultNotificationManagerFactory).FullName + "...",
                    "GetInstance"
                );

                return new DefaultNotificationManagerFactory(account);
            }
        }

        public static NotificationManagerFactory GetInstance<T>(string accountId, string accessToken)
            where T : NotificationManagerFactory
        {
            try
            {
                return DoGetInstance(typeof(T), accountId, accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(NotificationManagerFactory)).Fatal(
                    "Instance initialization error: " + e,
                    nameof(GetInstance)
                );
                Logger.GetInstance(typeof(NotificationManagerFactory)).Info(
                    "Initializing " + typeof(DefaultNotificationManagerFactory).FullName + "...",
                    nameof(GetInstance)
                );

                return new DefaultNotificationManagerFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// Returns the cached instance for this type and account id, or creates and stores one.
        /// </summary>
        private static NotificationManagerFactory DoGetInstance(Type type, Account account)
        {
            if (account == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(NotificationManagerFactory).Name + " instance");
            }

            // Each account id gets its own cached instance; only the logged key is masked.
            var key = type.FullName + "_account_" + account.GetId();
            // For a type named "A.B" and an account id "7", the key is "A.B_account_7".
            NotificationManagerFactory instance = null;
            // Only the lookup is locked, so reflection and the constructor run outside the lock.
            lock (InstancesLock)
            {
                Instances.TryGetValue(key, out instance);
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(NotificationManagerFactory)).Info(
                    "Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...",
                    nameof(DoGetInstance)
                );

                // Matches a public constructor whose single parameter is exactly Account.
                var constructorInfo = type.GetConstructor(new []
                {
                    typeof(Account)
                });

                if (constructorInfo != null)
                {
                    // A throwing constructor propagates as TargetInvocationException to the public
                    // caller's catch.
                    instance = (NotificationManagerFactory)constructorInfo.Invoke(new object[]
                    {
                        account
                    });
                }
            }

            // Also reached on a cache miss for a type without a matching constructor. The default
            // factory is then cached under the requested type's key, so later lookups return it
            // without retrying reflection.
            if (instance == null)
            {
                Logger.GetInstance(typeof(NotificationManagerFactory)).Info(
                    "Initializing " + typeof(DefaultNotificationManagerFactory).FullName + "...",
                    nameof(DoGetInstance)
                );

                instance = new DefaultNotificationManagerFactory(account);
            }

            // Another thread may have stored this key between the two locks. Only the first stored
            // instance is kept, but this call still returns the one it built.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            return instance;
        }

        /// <summary>
        /// Same flow as the Account overload, keyed by the raw id string and then refreshing the
        /// token.
        /// </summary>
        private static NotificationManagerFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            // Only null is rejected, so an empty accountId is accepted and yields a key ending in
            // "_id_".
            if (type == null || accountId == null)
            {
                throw new ArgumentException("Invalid arguments to get " + typeof(NotificationManagerFactory).Name + " instance");
            }

            // For a type named "A.B" and id "7", the key is "A.B_id_7", separate from
            // "A.B_account_7".
            var key = type.FullName + "_id_" + accountId;
            NotificationManagerFactory instance = null;
            lock (InstancesLock)
            {
                Instances.TryGetValue(key, out instance);
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(NotificationManagerFactory)).Info(
                    "Initializing " + type.FullName + "_id_" + accountId.Mask() + "...",
                    nameof(DoGetInstance)
                );

                // Needs a public constructor with exactly two string parameters, passed as id then
                // token.
                var constructorInfo = type.GetConstructor(new []
                {
                    typeof(string),
                    typeof(string)
                });

                if (constructorInfo != null)
                {
                    instance = (NotificationManagerFactory)constructorInfo.Invoke(new object[]
                    {
                        accountId,
                        accessToken
                    });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(typeof(NotificationManagerFactory)).Info(
                    "Initializing " + typeof(DefaultNotificationManagerFactory).FullName + "...",
                    nameof(DoGetInstance)
                );

                // Cached below under the requested type's key, like in the Account overload.
                instance = new DefaultNotificationManagerFactory(accountId, accessToken);
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key))
                {
                    Instances.Add(key, instance);
                }
            }

            // Runs on every lookup, including cache hits, so the newest token replaces the cached
            // one. A null or blank token is skipped, as in the constructor.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                instance.AccountToken = accessToken;
            }

            return instance;
        }

        /// <summary>
        /// Returns null if the hook throws, after logging the error. The hook itself may also
        /// return null, so callers must handle null either way.
        /// </summary>
        public NotificationManager GetNotificationManager()
        {
            NotificationManager notificationManager = null;
            try
            {
                notificationManager = OnGetNotificationManager();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(NotificationManagerFactory)).Error(e.ToString(), nameof(GetNotificationManager));
            }

            return notificationManager;
        }
    }
}
