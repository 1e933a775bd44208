/*
 * Resolves and caches per-account event-manager factories by reflection, keyed on a concrete
 * factory type plus either an Account or an account id. The public GetInstance overloads pick the
 * type, either the one set by Register or a generic argument, and pass it to one of two
 * DoGetInstance paths. Each path checks the shared Instances dictionary under InstancesLock, then
 * tries the type's matching public constructor, then builds a DefaultServiceEventManagerFactory,
 * and stores the result. Any exception escaping that path is logged and replaced by a fresh
 * default. Callers then get managers through GetServiceEventManager, which delegates to the
 * subclass hook.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Event {
    /// <summary>
    /// Caches one factory per type and account under a key built from the type's full name and the
    /// id. Failures fall back to DefaultServiceEventManagerFactory, so GetInstance never
    /// returns null.
    /// </summary>
    internal abstract class ServiceEventManagerFactory {
        /// <summary>
        /// Only changes which type the non-generic GetInstance overloads resolve. Factories already
        /// cached stay under their old type's key, so the next call for the same account builds and
        /// caches a new instance keyed by the new type name.
        /// </summary>
        public static void Register<T>() where T : ServiceEventManagerFactory {
            _defaultType = typeof(T);
            Logger.GetInstance(typeof(ServiceEventManagerFactory)).Info("Registered default event factory type to " + _defaultType, "Register");
        }

        /// <summary>
        /// Catches everything from DoGetInstance, including the ArgumentException for a null
        /// account and constructor failures that reflection wraps in TargetInvocationException. The
        /// default built here is never added to Instances, so each failing call yields a new
        /// object.
        /// </summary>
        public static ServiceEventManagerFactory GetInstance(Account account) {
            try {
                return DoGetInstance(_defaultType, account);
            } catch (Exception e) {
                Logger.GetInstance(typeof(ServiceEventManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(ServiceEventManagerFactory)).Info("Initializing " + typeof(ServiceEventManagerFactory).FullName + "...", "GetInstance");

                return new DefaultServiceEventManagerFactory(account);
            }
        }

        /// <summary>
        /// Same fallback as the Account overload; a null accountId also ends up here through the
        /// ArgumentException thrown by DoGetInstance.
        /// </summary>
        public static ServiceEventManagerFactory GetInstance(string accountId, string accessToken) {
            try {
                return DoGetInstance(_defaultType, accountId, accessToken);
            } catch (Exception e) {
                Logger.GetInstance(typeof(ServiceEventManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(ServiceEventManagerFactory)).Info("Initializing " + typeof(DefaultServiceEventManagerFactory).FullName + "...", "GetInstance");

                return new DefaultServiceEventManagerFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// Uses T instead of the registered default type, so one account can hold a separate cached
        /// factory for each requested type.
        /// </summary>
        public static ServiceEventManagerFactory GetInstance<T>(Account account) where T : ServiceEventManagerFactory {
            try {
                return DoGetInstance(typeof(T), account);
            } catch (Exception e) {
                Logger.GetInstance(typeof(ServiceEventManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(ServiceEventManagerFactory)).Info("Initializing " + typeof(DefaultServiceEventManagerFactory).FullName + "...", "GetInstance");

                return new DefaultServiceEventManagerFactory(account);
            }
        }

        public static ServiceEventManagerFactory GetInstance<T>(string accountId, string accessToken) where T : ServiceEventManagerFactory {
            try {
                return DoGetInstance(typeof(T), accountId, accessToken);
            } catch (Exception e) {
                Logger.GetInstance(typeof(ServiceEventManagerFactory)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger.GetInstance(typeof(ServiceEventManagerFactory)).Info("Initializing " + typeof(DefaultServiceEventManagerFactory).FullName + "...", "GetInstance");

                return new DefaultServiceEventManagerFactory(accountId, accessToken);
            }
        }

        /// <summary>
        /// For type X.Y and account id 42 the key is X.Y_account_42. The string overload would
        /// build X.Y_id_42 instead, so the two paths never share an instance, even for the same
        /// account.
        /// </summary>
        private static ServiceEventManagerFactory DoGetInstance(Type type, Account account) {
            if (account == null) {
                throw new ArgumentException("Invalid arguments to get " + typeof(ServiceEventManagerFactory).Name + " instance");
            }

            var instanceName = type.FullName + "_account_" + account.GetId();

            ServiceEventManagerFactory instance = null;
            lock (InstancesLock) {
                if (Instances.ContainsKey(instanceName)) {
                    instance = Instances[instanceName];
                }
            }

            if (instance == null) {
                Logger.GetInstance(typeof(ServiceEventManagerFactory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...", "DoGetInstance");
                // GetConstructor with a type array finds only public instance constructors. A
                // subclass that offers only a protected constructor taking Account is not found
                // here, and the default factory is used instead.
                var constructorWithAccount = type.GetConstructor(new[] { typeof(Account) });
                if (constructorWithAccount != null) {
                    instance = (ServiceEventManagerFactory)constructorWithAccount.Invoke(new object[] { account });
                }
            }

            if (instance == null) {
                Logger.GetInstance(typeof(ServiceEventManagerFactory)).Info("Initializing " + typeof(DefaultServiceEventManagerFactory).FullName + "...", "DoGetInstance");
                instance = new DefaultServiceEventManagerFactory(account);
            }

            // Construction runs outside the lock, so another caller may have stored an instance
            // for this key in the meantime. The first stored instance is kept, but this call still
            // returns the one it built.
            lock (InstancesLock) {
                if (!Instances.ContainsKey(instanceName)) {
                    Instances.Add(instanceName, instance);
                }
            }

            return instance;
        }

        /// <summary>
        /// Unlike the Account path, the access token is not part of the key. Calls with different
        /// tokens for the same id share one factory.
        /// </summary>
        private static ServiceEventManagerFactory DoGetInstance(Type type, string accountId, string accessToken) {
            if (type == null || accountId == null) {
                throw new ArgumentException("Invalid arguments to get " + typeof(ServiceEventManagerFactory).Name + " instance");
            }

            var instanceName = type.FullName + "_id_" + accountId;

            ServiceEventManagerFactory instance = null;
            lock (InstancesLock) {
                if (Instances.ContainsKey(instanceName)) {
                    instance = Instances[instanceName];
                }
            }

            if (instance == null) {
                Logger.GetInstance(typeof(ServiceEventManagerFactory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...", "DoGetInstance");
                // Looks for a public constructor taking (string, string) and passes accessToken
                // exactly as given, including null.
                var constructorWithAccountId = type.GetConstructor(new[] { typeof(string), typeof(string) });
                if (constructorWithAccountId != null) {
                    instance = (ServiceEventManagerFactory)constructorWithAccountId.Invoke(new object[] { accountId, accessToken });
                }
            }

            if (instance == null) {
                Logger.GetInstance(typeof(ServiceEventManagerFactory)).Info("Initializing " + typeof(DefaultServiceEventManagerFactory).FullName + "...", "DoGetInstance");
                instance = new DefaultServiceEventManagerFactory(accountId, accessToken);
            }

            lock (InstancesLock) {
                if (!Instances.ContainsKey(instanceName)) {
                    Instances.Add(instanceName, instance);
                }
            }

            // Runs on cached instances too, overwriting the token on every call unless it is null or
            // blank, so the shared factory holds the latest token given for this id.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                instance.AccountToken = accessToken;
            }
            return instance;
        }

        /// <summary>
        /// Any exception from the subclass hook is logged as an error and swallowed. Unlike
        /// GetInstance, this method can therefore return null, as it also does when the hook itself
        /// returns null.
        /// </summary>
        public ServiceEventManager GetServiceEventManager() {
            ServiceEventManager instance = null;
            try {
                instance = OnGetServiceEventManager();
            } catch (Exception e) {
                Logger.GetInstance(typeof(ServiceEventManagerFactory)).Error(e.ToString(), "GetServiceEventManager");
            }
            return instance;
        }

        /// <summary>
        /// AccountIdentity is set only by the Account constructor, and the id and token only by the
        /// string constructor. A subclass built from an Account sees an empty id and token; one
        /// built from strings sees a null AccountIdentity.
        /// </summary>
        protected Account AccountIdentity { get; }
        protected string AccountId { get; } = string.Empty;
        protected string AccountToken { private set; get; } = string.Empty;

        /// <summary>
        /// Null or whitespace arguments keep the empty-string defaults. Because the token is also
        /// overwritten only with non-blank values, AccountId and AccountToken are never null.
        /// </summary>
        protected ServiceEventManagerFactory(string accountId, string accountToken) {
            if (!string.IsNullOrWhiteSpace(accountId)) {
                AccountId = accountId;
            }

            if (!string.IsNullOrWhiteSpace(accountToken)) {
                AccountToken = accountToken;
            }
        }

        protected ServiceEventManagerFactory(Account accountIdentity) {
            if (accountIdentity != null) {
                AccountIdentity = accountIdentity;
            }
        }

        /// <summary>
        /// Called by GetServiceEventManager on every request; nothing in this class caches its
        /// result.
        /// </summary>
        protected abstract ServiceEventManager OnGetServiceEventManager();

        /// <summary>
        /// Shared by every subclass and account for the life of the process. Entries are only
        /// added, never removed or replaced, and every read and write of the dictionary happens
        /// inside InstancesLock.
        /// </summary>
        private static Dictionary<string, ServiceEventManagerFactory> Instances { get; } = new Dictionary<string, ServiceEventManagerFactory>();
        private static readonly object InstancesLock = new object();
        private static Type _defaultType = typeof(DefaultServiceEventManagerFactory);
    }
}
