/*
 * Defines an abstract account service whose public methods wrap protected abstract hooks: each
 * wrapper checks for blank input, calls the hook inside a try/catch, logs any exception and
 * returns a fallback value instead of rethrowing. Successful create and delete calls then raise
 * the matching event on a thread-pool task, so subscribers run apart from the caller. Instances
 * come from a static per-type cache guarded by a lock. Types that cannot be built with a public
 * parameterless constructor fall back to DefaultAccountManager. Register changes which type the
 * parameterless GetInstance builds, so it must run before the first such call to take effect.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Identity
{
    internal abstract partial class AccountManager
    {
        /// <summary>
        /// Only changes the type used by later GetInstance() calls; an instance already cached
        /// under another key stays cached and is not replaced.
        /// </summary>
        public static void Register<T>()
            where T : AccountManager
        {
            _defaultType = typeof(T);
            Logger
                .GetInstance(typeof(AccountManager))
                .Info(
                    "Registered default account manager type to " + _defaultType,
                    "Register"
                );
        }
    }

    internal abstract partial class AccountManager
    {
        /// <summary>
        /// Async counterpart of CreateAccount with the same fallback and notification rules.
        /// </summary>
        public async Task<AccountResult> CreateAccountAsync(
            CancellationToken cancellationToken
        )
        {
            // Default result has Status Unknown (enum value 0) and an empty AccountId, so a
            // throwing hook yields an Unknown result rather than an exception.
            var result = new AccountResult();
            try
            {
                result = await OnCreateAccountAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "CreateAccountAsync");
            }

            // A null result from the hook is passed back to the caller unchanged, so callers must
            // handle null as well as non-Ok statuses.
            if (result == null || result.Status != AccountStatus.Ok)
            {
                return result;
            }

            // The created event fires only for status Ok; NotifyAccountCreated also skips it when
            // AccountId is blank.
            NotifyAccountCreated(result.AccountId);

            return result;
        }

        /// <summary>
        /// Shorthand that passes true for immediately.
        /// </summary>
        public Task<bool> RefreshTokensManuallyAsync()
        {
            return RefreshTokensManuallyAsync(true);
        }

        /// <summary>
        /// Returns false both when the hook reports failure and when it throws.
        /// </summary>
        public async Task<bool> RefreshTokensManuallyAsync(
            bool immediately
        )
        {
            var result = false;
            try
            {
                result = await OnRefreshTokensAsync(immediately).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "RefreshTokensManuallyAsync");
            }

            return result;
        }

        /// <summary>
        /// Async counterpart of VerifyAccount with the same blank-token and exception handling.
        /// </summary>
        public async Task<VerifyAccountResult> VerifyAccountAsync(
            string accessToken
        )
        {
            // A null, empty or whitespace token is answered with InvalidToken without calling the
            // hook.
            if (String.IsNullOrWhiteSpace(accessToken))
            {
                return new VerifyAccountResult()
                {
                    Status = VerifyAccountStatus.InvalidToken,
                };
            }

            // If the hook throws, the caller receives Status Unknown and an empty AccountId.
            var result = new VerifyAccountResult();
            try
            {
                result = await OnVerifyAccountAsync(accessToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "VerifyAccountAsync");
            }

            return result;
        }

        /// <summary>
        /// Returns false for a blank id without calling the hook, and false when the hook throws.
        /// </summary>
        public async Task<bool> VerifyTokenManuallyAsync(
            string accountId
        )
        {
            if (String.IsNullOrWhiteSpace(accountId))
            {
                return false;
            }

            var result = false;
            try
            {
                result = await OnVerifyTokenAsync(accountId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "VerifyTokenManuallyAsync");
            }

            return result;
        }

        /// <summary>
        /// Async hooks implemented by concrete managers; exceptions they throw are caught and
        /// logged by the public wrappers above.
        /// </summary>
        protected abstract Task<AccountResult> OnCreateAccountAsync(
            CancellationToken cancellationToken
        );

        protected abstract Task<bool> OnRefreshTokensAsync(
            bool immediately
        );

        protected abstract Task<VerifyAccountResult> OnVerifyAccountAsync(
            string accessToken
        );

        protected abstract Task<bool> OnVerifyTokenAsync(
            string accountId
        );
    }

    internal abstract partial class AccountManager
    {
        /// <summary>
        /// Account events carry the account id; every one is raised by a protected Notify method on
        /// a thread-pool task, so handlers may run on a different thread from the caller.
        /// </summary>
        public event Action<string> OnAccountCreated;

        public event Action<string> OnAccountDeleted;

        public event Action<string> OnAccountImported;

        public event Action<string> OnAccountTokenExpired;

        public event Action<string> OnAccountTokenInvalid;

        public event Action<string> OnAccountTokenRefreshed;

        /// <summary>
        /// Raised with no argument by NotifyNetworkUnavailable; OnServerUnavailable works the same
        /// way through NotifyServerUnavailable.
        /// </summary>
        public event Action OnNetworkUnavailable;

        public event Action OnServerUnavailable;
    }

    internal abstract partial class AccountManager
    {
        /// <summary>
        /// Builder-style importer: the setters return an importer so calls can be chained before
        /// Import, and each public member logs hook exceptions instead of throwing them.
        /// </summary>
        public abstract class AccountImporter
        {
            /// <summary>
            /// Returns false when OnImport throws, so false covers both a reported failure and an
            /// exception.
            /// </summary>
            public bool Import()
            {
                var result = false;
                try
                {
                    result = OnImport();
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(AccountImporter)).Error(e.ToString(), "Import");
                }

                return result;
            }

            public AccountImporter SetAccessToken(
                string accessToken
            )
            {
                // The object returned by the hook becomes the next link in the chain; the same
                // pattern is used by SetId, SetRefreshToken and SetTokenExpiryTimeUtcInMilli.
                try
                {
                    return OnSetAccessToken(accessToken);
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(AccountImporter)).Error(e.ToString(), "SetAccessToken");
                }

                // On exception the chain continues with this importer, so later setters and Import
                // still run even though this value may not have been stored.
                return this;
            }

            public AccountImporter SetId(
                string accountId
            )
            {
                try
                {
                    return OnSetId(accountId);
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(AccountImporter)).Error(e.ToString(), "SetId");
                }

                return this;
            }

            public AccountImporter SetRefreshToken(
                string refreshToken
            )
            {
                try
                {
                    return OnSetRefreshToken(refreshToken);
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(AccountImporter)).Error(e.ToString(), "SetRefreshToken");
                }

                return this;
            }

            /// <summary>
            /// Takes a long count of milliseconds; the value is handed to the hook as given,
            /// without range checks.
            /// </summary>
            public AccountImporter SetTokenExpiryTimeUtcInMilli(
                long tokenExpiryTimeUtcInMilli
            )
            {
                try
                {
                    return OnSetTokenExpiryTimeUtcInMilli(tokenExpiryTimeUtcInMilli);
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(AccountImporter)).Error(e.ToString(), "SetTokenExpiryTimeUtcInMilli");
                }

                return this;
            }

            protected abstract bool OnImport();

            protected abstract AccountImporter OnSetAccessToken(
                string accessToken
            );

            protected abstract AccountImporter OnSetId(
                string accountId
            );

            protected abstract AccountImporter OnSetRefreshToken(
                string refreshToken
            );

            protected abstract AccountImporter OnSetTokenExpiryTimeUtcInMilli(
                long tokenExpiryTimeUtcInMilli
            );
        }

        public class AccountResult
        {
            public AccountStatus Status
            { get; set; }

            /// <summary>
            /// Starts as an empty string, not null, so a result that was never filled in has an
            /// empty id.
            /// </summary>
            public string AccountId
            { get; set; } = string.Empty;
        }

        /// <summary>
        /// Unknown is 0, the default for a new AccountResult, and is what callers see when the
        /// create hook throws.
        /// </summary>
        public enum AccountStatus
        {
            Unknown = 0,
            Ok = 1,
            AuthorizationError = 2,
            IncompleteData = 3,
        }

        public class VerifyAccountResult
        {
            public VerifyAccountStatus Status
            { get; set; }

            public string AccountId
            { get; set; } = string.Empty;
        }

        /// <summary>
        /// Unknown is 0 and is what callers see when the verify hook throws; InvalidToken is also
        /// produced directly by the wrappers for a blank token.
        /// </summary>
        public enum VerifyAccountStatus
        {
            Unknown = 0,
            Ok = 1,
            InvalidToken = 2,
            InvalidUri = 3,
            InvalidResponse = 4,
            NetworkError = 5,
            ServerError = 6,
        }
    }

    internal partial class AccountManager
    {
        /// <summary>
        /// Builds or reuses the instance for the type set by Register, DefaultAccountManager unless
        /// changed.
        /// </summary>
        public static AccountManager GetInstance()
        {
            try
            {
                return DoGetInstance(_defaultType);
            }
            catch (Exception e)
            {
                // Reached when DoGetInstance throws, for example when the chosen constructor
                // throws; the fresh DefaultAccountManager returned here is not stored in the
                // cache.
                Logger.GetInstance(typeof(AccountManager)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger
                    .GetInstance(typeof(AccountManager))
                    .Info("Initializing " + typeof(DefaultAccountManager).FullName + "...", "GetInstance");
                return new DefaultAccountManager();
            }
        }

        /// <summary>
        /// Same as GetInstance() but for an explicit type, with the same logging and uncached
        /// fallback.
        /// </summary>
        public static AccountManager GetInstance<T>()
            where T : AccountManager
        {
            try
            {
                return DoGetInstance(typeof(T));
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountManager)).Fatal("Instance initialization error: " + e, "GetInstance");
                Logger
                    .GetInstance(typeof(AccountManager))
                    .Info("Initializing " + typeof(DefaultAccountManager).FullName + "...", "GetInstance");
                return new DefaultAccountManager();
            }
        }

        /// <summary>
        /// Looks up the cache, builds an instance outside the lock on a miss, then stores it only
        /// if the key is still free.
        /// </summary>
        private static AccountManager DoGetInstance(
            Type type
        )
        {
            if (type == null)
            {
                throw new ArgumentException("Invalid arguments to get account manager instance");
            }

            // Key is the full type name plus an underscore, e.g. a type named Ns.MyManager is
            // cached under "Ns.MyManager_".
            var cacheKey = type.FullName + "_";
            AccountManager result = null;
            // The lock is held only for the lookup, so the constructor below runs without blocking
            // other callers.
            lock (InstancesLock)
            {
                if (Instances.ContainsKey(cacheKey))
                {
                    result = Instances[cacheKey];
                }
            }

            if (result == null)
            {
                Logger.GetInstance(typeof(AccountManager)).Info("Initializing " + cacheKey + "...", "DoGetInstance");
                // Only a public parameterless constructor is found; an exception from Invoke
                // propagates to GetInstance, which falls back to an uncached
                // DefaultAccountManager.
                var constructorInfo = type.GetConstructor(Type.EmptyTypes);
                if (constructorInfo != null)
                {
                    result = (AccountManager)constructorInfo.Invoke(null);
                }
            }

            // When no suitable constructor exists, a DefaultAccountManager is used and cached
            // under the requested type's key, so later calls for that type get it too.
            if (result == null)
            {
                Logger
                    .GetInstance(typeof(AccountManager))
                    .Info("Initializing " + typeof(DefaultAccountManager).FullName + "...", "DoGetInstance");
                result = new DefaultAccountManager();
            }

            // If another caller stored this key after the lookup above, that entry is kept and
            // this call still returns the instance it built itself.
            lock (InstancesLock)
            {
                if (!Instances.ContainsKey(cacheKey))
                {
                    Instances.Add(cacheKey, result);
                }
            }

            return result;
        }

        /// <summary>
        /// Guards every read and write of Instances.
        /// </summary>
        private static readonly object InstancesLock = new object();

        /// <summary>
        /// Maps cache keys built in DoGetInstance to their instance; entries are never removed in
        /// this class.
        /// </summary>
        private static Dictionary<string, AccountManager> Instances
        { get; } = new Dictionary<string, AccountManager>();

        /// <summary>
        /// Starts as DefaultAccountManager and is replaced by Register.
        /// </summary>
        private static Type _defaultType = typeof(DefaultAccountManager);
    }

    internal abstract partial class AccountManager
    {
        /// <summary>
        /// Synchronous creation: a throwing hook yields a result with Status Unknown, a null result
        /// is returned as is, and only Ok raises the created event.
        /// </summary>
        public AccountResult CreateAccount(
            CancellationToken cancellationToken
        )
        {
            var result = new AccountResult();
            try
            {
                result = OnCreateAccount(cancellationToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "CreateAccount");
            }

            if (result == null || result.Status != AccountStatus.Ok)
            {
                return result;
            }

            NotifyAccountCreated(result.AccountId);

            return result;
        }

        protected abstract AccountResult OnCreateAccount(
            CancellationToken cancellationToken
        );

        /// <summary>
        /// A blank id returns false without calling the hook; a throwing hook also gives false.
        /// </summary>
        public bool DeleteAccount(
            string accountId
        )
        {
            if (String.IsNullOrWhiteSpace(accountId))
            {
                return false;
            }

            var result = false;
            try
            {
                result = OnDeleteAccount(accountId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "DeleteAccount");
            }

            // The deleted event fires only when the hook reports success.
            if (result)
            {
                NotifyAccountDeleted(accountId);
            }

            return result;
        }

        protected abstract bool OnDeleteAccount(
            string accountId
        );

        /// <summary>
        /// Returns null for a blank id, when the hook throws, or when the hook itself returns null.
        /// </summary>
        public Account GetAccount(
            string accountId
        )
        {
            if (String.IsNullOrWhiteSpace(accountId))
            {
                return null;
            }

            Account result = null;
            try
            {
                result = OnGetAccount(accountId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "GetAccount");
            }

            return result;
        }

        protected abstract Account OnGetAccount(
            string accountId
        );

        /// <summary>
        /// Returns an empty list when the hook throws; a null returned by the hook is passed
        /// through.
        /// </summary>
        public List<string> GetAccountIds()
        {
            var result = new List<string>();
            try
            {
                result = OnGetAccountIds();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "GetAccountIds");
            }

            return result;
        }

        protected abstract List<string> OnGetAccountIds();

        /// <summary>
        /// Returns null if the hook throws, so callers must check before chaining setters.
        /// </summary>
        public AccountImporter GetAccountImporter()
        {
            AccountImporter result = null;
            try
            {
                result = OnGetAccountImporter();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "GetAccountImporter");
            }

            return result;
        }

        protected abstract AccountImporter OnGetAccountImporter();

        /// <summary>
        /// Returns null when the hook throws or returns null.
        /// </summary>
        public Uri GetWebDomainUri()
        {
            Uri result = null;
            try
            {
                result = OnGetWebDomainUri();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "GetWebDomainUri");
            }

            return result;
        }

        protected abstract Uri OnGetWebDomainUri();

        /// <summary>
        /// Blank ids are dropped silently; otherwise the event is queued and this method returns
        /// without waiting for handlers.
        /// </summary>
        protected void NotifyAccountCreated(
            string accountId
        )
        {
            if (String.IsNullOrWhiteSpace(accountId))
            {
                return;
            }

            // Handlers run on a thread-pool task that nobody awaits, so their exceptions can only
            // surface through the log below.
            Task.Run(() =>
            {
                try
                {
                    // The null-conditional call skips raising when there are no subscribers; if
                    // one handler throws, the handlers after it in the list do not run for this
                    // notification.
                    OnAccountCreated?.Invoke(accountId);
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "NotifyAccountCreated");
                }
            });
        }

        /// <summary>
        /// Same pattern as NotifyAccountCreated for deletions; the imported, token expired,
        /// refreshed and invalid notifiers below follow it too.
        /// </summary>
        protected void NotifyAccountDeleted(
            string accountId
        )
        {
            if (String.IsNullOrWhiteSpace(accountId))
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    OnAccountDeleted?.Invoke(accountId);
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "NotifyAccountDeleted");
                }
            });
        }

        protected void NotifyAccountImported(
            string accountId
        )
        {
            if (String.IsNullOrWhiteSpace(accountId))
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    OnAccountImported?.Invoke(accountId);
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "NotifyAccountImported");
                }
            });
        }

        protected void NotifyAccountTokenExpired(
            string accountId
        )
        {
            if (String.IsNullOrWhiteSpace(accountId))
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    OnAccountTokenExpired?.Invoke(accountId);
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "NotifyAccountTokenExpired");
                }
            });
        }

        protected void NotifyAccountTokenRefreshed(
            string accountId
        )
        {
            if (String.IsNullOrWhiteSpace(accountId))
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    OnAccountTokenRefreshed?.Invoke(accountId);
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "NotifyAccountTokenRefreshed");
                }
            });
        }

        protected void NotifyAccountTokenInvalid(
            string accountId
        )
        {
            if (String.IsNullOrWhiteSpace(accountId))
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    OnAccountTokenInvalid?.Invoke(accountId);
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "NotifyAccountTokenInvalid");
                }
            });
        }

        /// <summary>
        /// Has no id argument, so unlike the account notifiers there is no blank-input check before
        /// queuing.
        /// </summary>
        protected void NotifyNetworkUnavailable()
        {
            Task.Run(() =>
            {
                try
                {
                    OnNetworkUnavailable?.Invoke();
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "NotifyNetworkUnavailable");
                }
            });
        }

        protected void NotifyServerUnavailable()
        {
            Task.Run(() =>
            {
                try
                {
                    OnServerUnavailable?.Invoke();
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "NotifyServerUnavailable");
                }
            });
        }

        /// <summary>
        /// Shorthand that passes true for immediately.
        /// </summary>
        public bool RefreshTokensManually()
        {
            return RefreshTokensManually(true);
        }

        public bool RefreshTokensManually(
            bool immediately
        )
        {
            var result = false;
            try
            {
                result = OnRefreshTokens(immediately);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "RefreshTokensManually");
            }

            return result;
        }

        /// <summary>
        /// Synchronous form of VerifyAccountAsync: a blank token gives InvalidToken and a throwing
        /// hook gives Unknown.
        /// </summary>
        public VerifyAccountResult VerifyAccount(
            string accessToken
        )
        {
            if (String.IsNullOrWhiteSpace(accessToken))
            {
                return new VerifyAccountResult()
                {
                    Status = VerifyAccountStatus.InvalidToken,
                };
            }

            var result = new VerifyAccountResult();
            try
            {
                result = OnVerifyAccount(accessToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "VerifyAccount");
            }

            return result;
        }

        /// <summary>
        /// Returns false for a blank id or when the hook throws, so false does not tell the two
        /// apart from a negative check.
        /// </summary>
        public bool VerifyTokenManually(
            string accountId
        )
        {
            if (String.IsNullOrWhiteSpace(accountId))
            {
                return false;
            }

            var result = false;
            try
            {
                result = OnVerifyToken(accountId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(AccountManager)).Error(e.ToString(), "VerifyTokenManually");
            }

            return result;
        }

        /// <summary>
        /// Synchronous hooks behind the wrappers above; any exception they throw is logged and
        /// replaced by the wrapper's fallback value.
        /// </summary>
        protected abstract bool OnRefreshTokens(
            bool immediately
        );

        protected abstract VerifyAccountResult OnVerifyAccount(
            string accessToken
        );

        protected abstract bool OnVerifyToken(
            string accountId
        );
    }
}
