using System;
using System.Collections.Generic;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    ///     Application user entitlement factory class
    /// </summary>
    [Obsolete(message: "This class is obsoleted. Please use ContentLicensingManagerV2Factory")]
    internal abstract class ContentLicensingManagerFactory
    {
        /// <summary>
        ///     The account
        /// </summary>
        protected Account AccountIdentity { get; }

        /// <summary>
        ///     The id of account
        /// </summary>
        protected string AccountId { get; } = string.Empty;

        /// <summary>
        ///     The token of account
        /// </summary>
        protected string AccountToken { get; private set; } = string.Empty;

        /// <summary>
        ///     Register default content licensing factory
        /// </summary>
        /// <typeparam name="T">
        /// The type of default <see cref="ContentLicensingManagerFactory"/>
        /// </typeparam>
        public static void Register<T>()
            where T : ContentLicensingManagerFactory
        {
            // Only GetInstance calls made after this use the new type. Instances already cached
            // stay under keys built from the old type name.
            _defaultType = typeof(T);
            Logger.GetInstance(
                loggableClass: typeof(ContentLicensingManagerFactory)
            ).Info(
                msg: "Registered default " + typeof(ContentLicensingManagerFactory).Name + " type to " + _defaultType,
                method: "Register"
            );
        }

        /// <summary>
        ///     Get instance of content licensing manager factory with given account
        /// </summary>
        /// <returns>
        ///     Instance of <see cref="ContentLicensingManagerFactory" />
        /// </returns>
        /// <param name="account">
        ///     An account
        /// </param>
        public static ContentLicensingManagerFactory GetInstance(Account account)
        {
            try
            {
                // Any exception from DoGetInstance ends in the catch below. This includes the
                // ArgumentException for a null account and a TargetInvocationException from a
                // subclass constructor.
                return DoGetInstance(
                    type: _defaultType,
                    account: account
                );
            }
            catch (Exception e)
            {
                // The fallback factory is built here directly and this method does not add it to
                // Instances, so every failing call gets a new one.
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManagerFactory)
                ).Fatal(
                    msg: "Instance initialization error: " + e,
                    method: "GetInstance"
                );
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManagerFactory)
                ).Info(
                    msg: "Initializing " + typeof(DefaultContentLicensingManagerFactory).FullName + "...",
                    method: "GetInstance"
                );
                // A null account also reaches this point, so the default factory is then built
                // with a null account.
                return new DefaultContentLicensingManagerFactory(
                    accountIdentity: account
                );
            }
        }

        /// <summary>
        ///     Get instance of content licensing manager factory with given account Id and token
        /// </summary>
        /// <returns>
        ///     Instance of <see cref="ContentLicensingManagerFactory" />
        /// </returns>
        /// <param name="accountId">
        ///     An account Id
        /// </param>
        /// <param name="accessToken">
        ///     An token of account
        /// </param>
        public static ContentLicensingManagerFactory GetInstance(string accountId, string accessToken)
        {
            try
            {
                // A null accountId throws inside DoGetInstance. An empty or whitespace one does
                // not, and is cached under its own masked key.
                return DoGetInstance(
                    type: _defaultType,
                    accountId: accountId,
                    accessToken: accessToken
                );
            }
            catch (Exception e)
            {
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManagerFactory)
                ).Fatal(
                    msg: "Instance initialization error: " + e,
                    method: "GetInstance"
                );
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManagerFactory)
                ).Info(
                    msg: "Initializing " + typeof(DefaultContentLicensingManagerFactory).FullName + "...",
                    method: "GetInstance"
                );
                // On fallback the token goes only through the constructor, which ignores a blank
                // one and leaves AccountToken as string.Empty.
                return new DefaultContentLicensingManagerFactory(
                    accountId: accountId,
                    accountToken: accessToken
                );
            }
        }

        /// <summary>
        ///     Get instance of content licensing manager factory with given account proxy
        /// </summary>
        /// <returns>
        ///     Instance of <see cref="ContentLicensingManagerFactory" />
        /// </returns>
        /// <param name="accountProxy">
        ///     A <see cref="AccountProxy" />
        /// </param>
        internal static ContentLicensingManagerFactory GetInstance(AccountProxy accountProxy)
        {
            // A null proxy, or a proxy without an account, takes the id and token path. With a
            // null proxy both values are null, so that path throws internally and returns the
            // default factory.
            var account = accountProxy?.GetAccount();
            if (account == null)
            {
                return GetInstance(
                    accountId: accountProxy?.GetId(),
                    accessToken: accountProxy?.GetAccessToken()
                );
            }

            // The account path is preferred when the proxy has an account. Its cache key uses
            // "_account_" rather than "_id_", so it never shares an entry with the id path, even
            // for the same id.
            return GetInstance(
                account: account
            );
        }

        /// <summary>
        ///     Get instance of content licensing manager factory with given account
        /// </summary>
        /// <returns>
        ///     Instance of <see cref="ContentLicensingManagerFactory" />
        /// </returns>
        /// <param name="account">
        ///     An account
        /// </param>
        public static ContentLicensingManagerFactory GetInstance<T>(Account account)
            where T : ContentLicensingManagerFactory
        {
            try
            {
                // Same as the non-generic overload, but with T chosen by the caller instead of the
                // registered default type.
                return DoGetInstance(
                    type: typeof(T),
                    account: account
                );
            }
            catch (Exception e)
            {
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManagerFactory)
                ).Fatal(
                    msg: "Instance initialization error: " + e,
                    method: "GetInstance"
                );
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManagerFactory)
                ).Info(
                    msg: "Initializing " + typeof(DefaultContentLicensingManagerFactory).FullName + "...",
                    method: "GetInstance"
                );
                return new DefaultContentLicensingManagerFactory(
                    accountIdentity: account
                );
            }
        }

        /// <summary>
        ///     Get instance of content licensing manager factory with given account Id and token
        /// </summary>
        /// <returns>
        ///     Instance of <see cref="ContentLicensingManagerFactory" />
        /// </returns>
        /// <param name="accountId">
        ///     An account Id
        /// </param>
        /// <param name="accessToken">
        ///     An token of account
        /// </param>
        public static ContentLicensingManagerFactory GetInstance<T>(string accountId, string accessToken)
            where T : ContentLicensingManagerFactory
        {
            try
            {
                return DoGetInstance(
                    type: typeof(T),
                    accountId: accountId,
                    accessToken: accessToken
                );
            }
            catch (Exception e)
            {
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManagerFactory)
                ).Fatal(
                    msg: "Instance initialization error: " + e,
                    method: "GetInstance"
                );
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManagerFactory)
                ).Info(
                    msg: "Initializing " + typeof(DefaultContentLicensingManagerFactory).FullName + "...",
                    method: "GetInstance"
                );
                return new DefaultContentLicensingManagerFactory(
                    accountId: accountId,
                    accountToken: accessToken
                );
            }
        }

        /// <summary>
        ///     Get instance of content licensing manager factory with given account proxy
        /// </summary>
        /// <returns>
        ///     Instance of <see cref="ContentLicensingManagerFactory" />
        /// </returns>
        /// <param name="accountProxy">
        ///     A <see cref="AccountProxy" />
        /// </param>
        internal static ContentLicensingManagerFactory GetInstance<T>(AccountProxy accountProxy)
            where T : ContentLicensingManagerFactory
        {
            var account = accountProxy?.GetAccount();
            if (account == null)
            {
                // Mirrors the non-generic proxy overload, with T passed through.
                return GetInstance<T>(
                    accountId: accountProxy?.GetId(),
                    accessToken: accountProxy?.GetAccessToken()
                );
            }

            return GetInstance<T>(
                account: account
            );
        }

        /// <summary>
        ///     Get instance of content licensing manager
        /// </summary>
        /// <returns>
        ///     Instance of <see cref="ContentLicensingManager" />
        /// </returns>
        public ContentLicensingManager GetContentLicensingManager()
        {
            // Returns null when the override throws, so callers must null-check the result.
            ContentLicensingManager instance = null;

            try
            {
                instance = OnGetContentLicensingManager();
            }
            catch (Exception e)
            {
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManagerFactory)
                ).Error(
                    msg: e.ToString(),
                    method: "GetContentLicensingManager"
                );
            }

            return instance;
        }

        /// <summary>
        ///     Each subclass of factory needs to have this constructor
        /// </summary>
        /// <param name="accountId">
        ///     An account Id
        /// </param>
        /// <param name="accountToken">
        ///     An token of account
        /// </param>
        protected ContentLicensingManagerFactory(string accountId, string accountToken)
        {
            // Blank values are not stored, so through this constructor AccountId and AccountToken
            // stay string.Empty, never null.
            if (!string.IsNullOrWhiteSpace(value: accountId))
            {
                AccountId = accountId;
            }
            if (!string.IsNullOrWhiteSpace(value: accountToken))
            {
                AccountToken = accountToken;
            }
        }

        /// <summary>
        ///     Each subclass of factory needs to have this constructor
        /// </summary>
        /// <param name="accountIdentity">
        ///     An account that wraps account Id and account token
        /// </param>
        protected ContentLicensingManagerFactory(Account accountIdentity)
        {
            // A null account leaves AccountIdentity null; subclasses built this way must handle
            // that.
            if (accountIdentity != null)
            {
                AccountIdentity = accountIdentity;
            }
        }

        /// <summary>
        ///     Abstract method to get instance of content licensing manager
        /// </summary>
        /// <returns>
        ///     An instance of <see cref="ContentLicensingManager" />
        /// </returns>
        protected abstract ContentLicensingManager OnGetContentLicensingManager();

        /// <summary>
        /// Keyed by factory type name plus a masked account id, so each factory type holds at most
        /// one cached instance per account and path.
        /// </summary>
        private static readonly Dictionary<string, ContentLicensingManagerFactory> Instances =
            new Dictionary<string, ContentLicensingManagerFactory>();

        private static readonly object InstancesLock = new object();

        /// <summary>
        /// Used by the non-generic GetInstance overloads until Register changes it.
        /// </summary>
        private static Type _defaultType = typeof(DefaultContentLicensingManagerFactory);

        private static ContentLicensingManagerFactory DoGetInstance(Type type, Account account)
        {
            // A null account is rejected here; GetInstance catches this and falls back to the
            // default factory.
            if (account == null)
            {
                throw new ArgumentException(
                    message:
                    "Invalid arguments to get " + typeof(ContentLicensingManagerFactory).Name + " instance"
                );
            }

            // For a type Foo the key is "Foo_account_" followed by the masked id. The masked form
            // keeps the raw id out of the "Initializing" log line below.
            var key = type.FullName + "_account_" + StringExtension.Mask( // prevent to print sensitive data into log
                data: account.GetId()
            );
            ContentLicensingManagerFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key: key))
                {
                    instance = Instances[key: key];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManagerFactory)
                ).Info(
                    msg: "Initializing " + key + "...",
                    method: "DoGetInstance"
                );
                // GetConstructor(Type[]) finds public constructors only. The base constructors are
                // protected, so a subclass must declare a public (Account) constructor or the
                // default factory is used.
                var constructor = type.GetConstructor( // get public constructor with account
                    // Account
                    // ReSharper disable once StyleCop.SA1305
                    types: new Type[] {typeof(Account)}
                );
                if (constructor != null)
                {
                    // An exception thrown by the subclass constructor arrives wrapped in
                    // TargetInvocationException and is handled by GetInstance.
                    instance = (ContentLicensingManagerFactory)constructor.Invoke(new object[] { account });
                }
            }

            // Reached when no matching public constructor exists. The default factory is used here
            // but cached under the requested type's key.
            if (instance == null)
            {
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManagerFactory)
                ).Info(
                    msg: "Initializing " + typeof(DefaultContentLicensingManagerFactory).FullName + "...",
                    method: "DoGetInstance"
                );
                instance = new DefaultContentLicensingManagerFactory(
                    accountIdentity: account
                );
            }

            // If the key was stored in the meantime, the stored entry is kept and the instance
            // built here is returned without being cached.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key: key))
                {
                    Instances.Add(
                        key: key,
                        value: instance
                    );
                }
            }

            return instance;
        }

        private static ContentLicensingManagerFactory DoGetInstance(Type type, string accountId, string accessToken)
        {
            if (type == null || accountId == null)
            {
                throw new ArgumentException(
                    message:
                    "Invalid arguments to get " + typeof(ContentLicensingManagerFactory).Name + " instance"
                );
            }

            var key = type.FullName + "_id_" + StringExtension.Mask( // prevent to print sensitive data into log
                    data: accountId
                );
            ContentLicensingManagerFactory instance = null;
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(key: key))
                {
                    instance = Instances[key: key];
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManagerFactory)
                ).Info(
                    msg: "Initializing " + key + "...",
                    method: "DoGetInstance"
                );
                // Needs a public (string, string) constructor taking the id first and the token
                // second.
                var constructor = type.GetConstructor( // get public constructor with account Id and token
                    // account Id and token
                    // ReSharper disable once StyleCop.SA1305
                    types: new Type[] {typeof(string), typeof(string)}
                );
                if (constructor != null)
                {
                    instance = (ContentLicensingManagerFactory)constructor.Invoke(new object[] { accountId, accessToken });
                }
            }

            if (instance == null)
            {
                Logger.GetInstance(
                    loggableClass: typeof(ContentLicensingManagerFactory)
                ).Info(
                    msg: "Initializing " + typeof(DefaultContentLicensingManagerFactory).FullName + "...",
                    method: "DoGetInstance"
                );
                instance = new DefaultContentLicensingManagerFactory(
                    accountId: accountId,
                    accountToken: accessToken
                );
            }

            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(key: key))
                {
                    Instances.Add(
                        key: key,
                        value: instance
                    );
                }
            }

            // Runs for cached and new instances alike, so the latest token always replaces the
            // stored one. It is written as given, even null or blank, unlike in the constructor;
            // the fallback in GetInstance never reaches this line.
            instance.AccountToken = accessToken;

            return instance;
        }
    }
}
