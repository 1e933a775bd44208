/*
 * Keeps a process-wide set of OAuth2-backed accounts in memory, saves them to a preferences
 * repository and keeps their tokens fresh. The constructor derives an environment name from the
 * OAuth2 client's authorization host, starts an endless background refresh loop and loads the
 * stored accounts. Creating, importing or deleting an account edits _accountMap under
 * _accountMapLock and then rewrites the whole repository on a background task. Refresh and
 * verification come as sync and async twins that share the same scheduling, throttling and
 * status-to-notification mapping. Deauthorization opens the logout page in a browser and waits on
 * a local HttpListener for its redirect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Auth;
using Braribex.Tellemex.Platform.Util;
using Log = Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Identity
{
    /// <summary>
    /// Subclasses can override OnGetRepositoryName to keep their accounts in a separate repository.
    /// They can override OnDeauthorize and OnGetDeauthorizationMessage to change the browser logout
    /// step.
    /// </summary>
    internal class DefaultAccountManager : AccountManager
    {

        /// <summary>
        /// These are the key fragments of the preferences layout. PrefixId builds the hashed prefix
        /// of each account's id key, the Suffix values name the four data entries stored per
        /// account, and PrefixAccount starts the repository label.
        /// </summary>
        private const string PrefixAccount = "account_";
        private const string PrefixId = "id_";
        private const string SuffixAccountToken = "accessToken";
        private const string SuffixExpiryTimeInMilli = "expiryTimeInMilli";
        private const string SuffixLastRefreshAttemptTimeInMilli = "lastRefreshAttemptTimeInMilli";
        private const string SuffixRefreshToken = "refreshToken";



        /// <summary>
        /// Maps an authorization host to the environment name used in storage keys; any host not
        /// listed is used as it stands. The name is part of every key, so changing an entry makes
        /// accounts saved under the old name invisible on the next load.
        /// </summary>
        private static readonly Dictionary<string, string> CorrectedEnvironment = new Dictionary<string, string>()
        {
            { @"account.vendor.example", @"www.production.example" },
            { @"account-stage.vendor.example", @"www.staging.example" },
        };



        /// <summary>
        /// Fraction, in ten-thousandths, of a token's remaining lifetime that passes before a
        /// refresh is due. It is read from config once per process and clamped by
        /// GetNumberBetweenOneToTenThousand.
        /// </summary>
        private static readonly int NumberBetweenOneToTenThousand = GetNumberBetweenOneToTenThousand();



        /// <summary>
        /// Live accounts keyed by account id; every read and write goes through _accountMapLock,
        /// and code that calls the network works on a copied snapshot instead. The snapshot still
        /// holds the same DefaultAccount objects, so setters called on a snapshot entry change the
        /// live account.
        /// </summary>
        private readonly Dictionary<string, DefaultAccount> _accountMap = new Dictionary<string, DefaultAccount>();
        private readonly object _accountMapLock = new object();
        /// <summary>
        /// Time each account last passed the refresh throttle in ShouldSkipRefreshToken.
        /// </summary>
        private readonly Dictionary<string, long> _accountRefreshTimeMap = new Dictionary<string, long>();
        /// <summary>
        /// Time each account last passed the verification throttle; it is read and written only
        /// inside _tokenVerificationLock.
        /// </summary>
        private readonly Dictionary<string, long> _accountVerificationTimeMap = new Dictionary<string, long>();
        /// <summary>
        /// Used in storage keys when the OAuth2 client has no authorization URI; the constructor
        /// replaces it otherwise.
        /// </summary>
        private readonly string _environment = @"unknown_environment";
        /// <summary>
        /// Upper bound on the sleep between refresh passes. Both bounds are read from config when
        /// the instance is built.
        /// </summary>
        private readonly int _maxTokenCheckIntervalInMilli = GetMaxTokenCheckIntervalInMilli();
        private readonly int _minTokenCheckIntervalInMilli = GetMinTokenCheckIntervalInMilli();
        /// <summary>
        /// Throttle windows: a refresh or verification for the same account within 60 seconds of
        /// the last one is skipped.
        /// </summary>
        private readonly int _minTokenRefreshIntervalInMilli = 60000;
        private readonly int _minTokenVerifyIntervalInMilli = 60000;
        private readonly OAuth2Factory _oAuth2Factory = OAuth2Factory.GetInstance();
        /// <summary>
        /// _preferencesLock serializes writes to the repository; _tokenVerificationLock guards
        /// _accountVerificationTimeMap.
        /// </summary>
        private readonly object _preferencesLock = new object();
        private readonly object _tokenVerificationLock = new object();



        /// <summary>
        /// HandleHttpListenerRequest sets this flag before it starts looping, and
        /// OnHandleHttpListenerRequest clears it on a pool thread once a redirect has been
        /// answered.
        /// </summary>
        private bool _shouldKeepListening;



        public DefaultAccountManager()
        {
            // The null-conditional chain leaves _environment at its default when there is no
            // client, config or URI.
            var serverUri = _oAuth2Factory.GetClient()?.GetConfig()?.AuthorizationUri;
            if (serverUri != null)
            {
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Info(@"Use environment: " + serverUri.Authority);
                // The authority includes the port when the URI has a non-default one, so a host
                // with an explicit port does not match a map entry.
                _environment = CorrectedEnvironment.ContainsKey(serverUri.Authority)
                    ? CorrectedEnvironment[serverUri.Authority]
                    : serverUri.Authority;
            }



            // Starts the endless refresh loop on the thread pool and returns at once.
            RefreshTokenInThreadPool();

            // Loads the accounts saved under this environment and repository label and copies them
            // into the live map. Add cannot collide here because the loaded keys are unique and
            // nothing else adds to the map during construction.
            var accountMap = GetAccountMapFromPreferences(_environment, GetRepositoryLabel());
            lock (_accountMapLock)
            {
                foreach (var id in accountMap.Keys)
                {
                    _accountMap.Add(id, accountMap[id]);
                }
            }
        }



        /// <summary>
        /// Closes the listener two seconds later on a background task and returns at once, so a
        /// response still being written by a queued handler has time to finish. A null listener is
        /// ignored.
        /// </summary>
        private void CloseHttpListener(HttpListener httpListener)
        {
            if (httpListener == null)
            {
                return;
            }

            Task.Run(() =>
            {
                Thread.Sleep(2000);

                httpListener.Close();
            });
        }

        /// <summary>
        /// Turns the token from a successful authorization into a stored account. Each required
        /// piece is checked in turn: token info, access token, positive lifetime, refresh token and
        /// the account_id entry in Optional. The first one missing yields IncompleteData, and
        /// nothing is stored.
        /// </summary>
        private AccountResult DoCreateAccount(OAuth2TokenInfo oAuth2TokenInfo)
        {
            if (oAuth2TokenInfo == null)
            {
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Can not find oauth2 token");
                return new AccountResult
                {
                    Status = AccountStatus.IncompleteData,
                };
            }

            var accessToken = oAuth2TokenInfo.AccessToken;
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Can not find access token");
                return new AccountResult
                {
                    Status = AccountStatus.IncompleteData,
                };
            }

            // ExpiresIn is a lifetime in seconds despite the local name; it is multiplied by 1000
            // below.
            var tokenExpiryTimeInMilli = oAuth2TokenInfo.ExpiresIn;
            if (tokenExpiryTimeInMilli <= 0)
            {
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Invalid expires-in time: " + tokenExpiryTimeInMilli);
                return new AccountResult
                {
                    Status = AccountStatus.IncompleteData,
                };
            }

            var refreshToken = oAuth2TokenInfo.RefreshToken;
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Can not find refresh token");
                return new AccountResult
                {
                    Status = AccountStatus.IncompleteData,
                };
            }

            var accountId = oAuth2TokenInfo.Optional[@"account_id"];
            if (string.IsNullOrWhiteSpace(accountId))
            {
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Can not find account id");
                return new AccountResult
                {
                    Status = AccountStatus.IncompleteData,
                };
            }

            // Login time and last refresh attempt are both set to now, so the first scheduled
            // refresh lands a fixed fraction into the full token lifetime. Example: now at
            // 1,000,000 ms with ExpiresIn 3600 gives an expiry of 4,600,000 ms.
            var utcInMilli = Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow);
            var lastRefreshAttemptTimeInMilli = utcInMilli;
            var tokenExpiryTimeUtcInMilli = utcInMilli + tokenExpiryTimeInMilli * 1000;
            var loginTimeUtcInMilli = utcInMilli;

            var account = new DefaultAccount()
                .SetId(accountId)
                .SetAccessToken(accessToken)
                .SetRefreshToken(refreshToken)
                .SetTokenExpiryTimeUtcInMilli(tokenExpiryTimeUtcInMilli)
                .SetLastRefreshAttemptTimeInMilli(lastRefreshAttemptTimeInMilli)
                .SetLoginTimeUtcInMilli(loginTimeUtcInMilli);

            // An existing account with the same id is replaced, not merged; the save runs after
            // the lock is released.
            lock (_accountMapLock)
            {
                _accountMap[accountId] = account;
            }
            UpdateAccountMapInThreadPool();

            return new AccountResult
            {
                AccountId = accountId,
                Status = AccountStatus.Ok,
            };
        }

        /// <summary>
        /// Async twin of DoRefreshTokens: one pass over all accounts that refreshes each due token
        /// and returns how many milliseconds to wait before the next pass. The wait starts at the
        /// max check interval and shrinks to the earliest upcoming due time. It drops to the min
        /// check interval whenever a refresh was attempted.
        /// </summary>
        private async Task<int> DoRefreshTokensAsync(bool immediately)
        {
            var currentTimeUtcInMilli = Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow);
            var nextRefreshAttemptTimeInMilli = currentTimeUtcInMilli + _maxTokenCheckIntervalInMilli;



            // Copies the map so that the awaited network calls below run without holding
            // _accountMapLock.
            Dictionary<string, DefaultAccount> newAccountMap;
            lock (_accountMapLock)
            {
                newAccountMap = new Dictionary<string, DefaultAccount>(_accountMap);
            }

            foreach (var accountMapKey in newAccountMap.Keys)
            {
                if (string.IsNullOrWhiteSpace(accountMapKey))
                {
                    continue;
                }

                var account = newAccountMap[accountMapKey];
                if (account == null)
                {
                    continue;
                }

                // The throttle check stamps the current time for the account whenever it passes,
                // even if the account then turns out not to be due. An account is therefore
                // considered at most once per 60 seconds across both twins and the background
                // loop. A skipped account has no effect on the returned wait.
                lock (account)
                {
                    if (ShouldSkipRefreshToken(account.GetId()))
                    {
                        continue;
                    }
                }

                // An already expired token is only logged here. The outcome of the refresh below
                // decides whether the account is reported invalid.
                var oldTokenExpiryTimeUtcInMilli = account.GetTokenExpiryTimeUtcInMilli();
                if (oldTokenExpiryTimeUtcInMilli <= currentTimeUtcInMilli)
                {
                    Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Account """ + GetMaskedAccountId(accountMapKey) + @""" expired");
                }

                // The due time is a fraction of the span from the last attempt to expiry. Example:
                // last attempt 0, expiry 3,600,000 and NumberBetweenOneToTenThousand 8000 give 0 +
                // 360 * 8000 = 2,880,000 ms. The division truncates first, so a span under 10,000
                // ms yields the last attempt time itself.
                var refreshAttemptTimeInMilli = GetNextRefreshAttemptTimeInMilli(
                    account.GetLastRefreshAttemptTimeInMilli(),
                    oldTokenExpiryTimeUtcInMilli
                );
                // Used only for the debug log, which shows negative remainders as 0.
                var refreshRemainInMilli = refreshAttemptTimeInMilli - currentTimeUtcInMilli;
                if (refreshRemainInMilli < 0)
                {
                    refreshRemainInMilli = 0;
                }

                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Debug(@"Next refresh in " + (refreshRemainInMilli / 1000) + @" seconds");

                // The test is strictly before now: an account whose due time equals the current
                // timestamp waits for a later pass unless immediately is set.
                if (immediately || refreshAttemptTimeInMilli < currentTimeUtcInMilli)
                {
                    Log.Logger.GetInstance(typeof(DefaultAccountManager)).Info(@"Try to refresh token for " + GetMaskedAccountId(accountMapKey));

                    var oldRefreshToken = account.GetRefreshToken();
                    // The old refresh token is exchanged for a new pair; the returned status is
                    // looked at only when no token came back.
                    var refreshTokenResult = await _oAuth2Factory.GetClient().RefreshTokenAsync(oldRefreshToken).ConfigureAwait(false);
                    var oAuth2TokenInfo = refreshTokenResult.Token;
                    if (oAuth2TokenInfo != null)
                    {
                        // Updates the shared DefaultAccount in place, so the live map sees the new
                        // tokens. The expiry is measured from the time taken at the start of the
                        // pass, not from when the response arrived.
                        account.SetAccessToken(oAuth2TokenInfo.AccessToken)
                            .SetRefreshToken(oAuth2TokenInfo.RefreshToken)
                            .SetTokenExpiryTimeUtcInMilli(currentTimeUtcInMilli + oAuth2TokenInfo.ExpiresIn * 1000)
                            .SetLastRefreshAttemptTimeInMilli(currentTimeUtcInMilli);
                        UpdateAccountMapInThreadPool();
                        NotifyAccountTokenRefreshed(accountMapKey);
                    }
                    else if (refreshTokenResult.Status == OAuth2Client.RefreshTokenStatus.NetworkError)
                    {
                        // Network and server failures leave the account untouched, so a later pass
                        // can try again.
                        NotifyNetworkUnavailable();
                    }
                    else if (refreshTokenResult.Status == OAuth2Client.RefreshTokenStatus.ServerError)
                    {
                        NotifyServerUnavailable();
                    }
                    else if (refreshTokenResult.Status == OAuth2Client.RefreshTokenStatus.InvalidOldRefreshToken)
                    {
                        // A rejected refresh token marks the account invalid whatever its expiry.
                        NotifyAccountTokenInvalid(accountMapKey);
                    }
                    else if (oldTokenExpiryTimeUtcInMilli <= currentTimeUtcInMilli)
                    {
                        // Any other failure marks the account invalid only once its access token
                        // has already expired; before that, the next pass retries.
                        NotifyAccountTokenInvalid(accountMapKey);
                    }
                    // After any attempt, successful or not, the next pass is brought forward to
                    // now plus the min check interval. A later account in the loop that is not due
                    // lowers this further only if its due time is earlier.
                    nextRefreshAttemptTimeInMilli = currentTimeUtcInMilli + _minTokenCheckIntervalInMilli;
                }
                else
                {
                    nextRefreshAttemptTimeInMilli = Math.Min(nextRefreshAttemptTimeInMilli, refreshAttemptTimeInMilli);
                }
            }

            // The wait never drops below the min check interval. Example: now 1,000,000, max
            // interval 600,000 and one account due at 1,200,000 give 200,000, or the min interval
            // if that is larger. The starting value is now plus the max interval, and later steps
            // only lower it or set it to now plus the min interval, so the difference fits the int
            // cast.
            return Math.Max((int) (nextRefreshAttemptTimeInMilli - currentTimeUtcInMilli), _minTokenCheckIntervalInMilli);
        }

        /// <summary>
        /// Checks an arbitrary access token, not one stored here. A blank token returns
        /// InvalidToken without a network call; otherwise ParseVerifyAccountResult maps the
        /// server's answer.
        /// </summary>
        private async Task<VerifyAccountResult> DoVerifyAccountAsync(string accessToken)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return new VerifyAccountResult
                {
                    Status = VerifyAccountStatus.InvalidToken,
                };
            }

            var verifyTokenResult = await _oAuth2Factory.GetClient().VerifyTokenAsync(accessToken).ConfigureAwait(false);
            return ParseVerifyAccountResult(verifyTokenResult);
        }

        /// <summary>
        /// Async twin of DoVerifyToken, which describes how each verification status is handled.
        /// </summary>
        private async Task<bool> DoVerifyTokenAsync(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId))
            {
                return false;
            }

            Account account = null;
            lock (_accountMapLock)
            {
                if (_accountMap.ContainsKey(accountId))
                {
                    account = _accountMap[accountId];
                }
            }

            if (account == null)
            {
                return false;
            }

            var utcInMilli = Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow);
            var verifyTokenResult = await _oAuth2Factory.GetClient().VerifyTokenAsync(account.GetAccessToken()).ConfigureAwait(false);
            if (verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.NetworkError)
            {
                NotifyNetworkUnavailable();
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Can not verify token in async: " + verifyTokenResult.Status);
                // While the network or server cannot be reached, the stored expiry decides: the
                // token counts as valid until that time passes.
                return account.GetTokenExpiryTimeUtcInMilli() > utcInMilli;
            }

            if (verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.ServerError)
            {
                NotifyServerUnavailable();
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Can not verify token in async: " + verifyTokenResult.Status);
                return account.GetTokenExpiryTimeUtcInMilli() > utcInMilli;
            }

            if (verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.CredentialChanged)
            {
                NotifyAccountTokenInvalid(accountId);
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Verify credential changed in async for account: " + GetMaskedAccountId(accountId));
                return false;
            }

            if (verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.ExpiredToken)
            {
                NotifyAccountTokenExpired(accountId);
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Verify token expired for account: " + GetMaskedAccountId(accountId));
                return false;
            }

            if (verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.InvalidToken)
            {
                NotifyAccountTokenInvalid(accountId);
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Verify token invalid in async for account: " + GetMaskedAccountId(accountId));
                return false;
            }

            if (verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.NonExistentAccount)
            {
                NotifyAccountTokenInvalid(accountId);
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Verify non-existent account in async: " + GetMaskedAccountId(accountId));
                return false;
            }

            if (verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.Ok)
            {
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Info(@"Verify token valid in async for account: " + GetMaskedAccountId(accountId));
                return true;
            }

            Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Unknown token verification error in async: " + verifyTokenResult.Status);
            return false;
        }



        /// <summary>
        /// Rebuilds the account map from the repository in two passes. The first scans every key
        /// for this environment's hashed id prefix, takes the remainder as the account id and reads
        /// the stored login time as its value. The second computes each account's four hashed data
        /// keys. A missing key drops the account silently, a blank decrypted token drops it with an
        /// error log, and negative times are clamped to 0.
        /// </summary>
        private static Dictionary<string, DefaultAccount> GetAccountMapFromPreferences(string environment, string repositoryLabel)
        {
            var result = new Dictionary<string, DefaultAccount>();

            var preferences = Braribex.Vita.Core.Preference.PreferenceFactory.GetInstance<Braribex.Tellemex.Platform.Preference.PreferenceFactoryImpl>().LoadPreferences(repositoryLabel);



            var accountToUtcInMilliMap = new Dictionary<string, long>();
            var keys = preferences.AllKeys();

            var accountIdSet = new HashSet<string>();
            var idPrefix = GetIdPrefix(environment);
            foreach (var key in keys)
            {
                // Keys that belong to other environments carry a different hashed prefix and are
                // skipped here.
                if (string.IsNullOrWhiteSpace(key) || !key.StartsWith(idPrefix))
                {
                    continue;
                }

                var accountId = key.Substring(idPrefix.Length);
                // Guards against a repeated id; the first login time read is kept.
                if (accountToUtcInMilliMap.ContainsKey(accountId))
                {
                    continue;
                }

                var loginUtcInMilli = preferences.ParseLong(key);
                accountToUtcInMilliMap[accountId] = loginUtcInMilli;
                accountIdSet.Add(accountId);
            }



            foreach (var accountId in accountIdSet)
            {
                var accessTokenKey = GetDataKey(environment, accountId, SuffixAccountToken);
                if (!preferences.HasKey(accessTokenKey))
                {
                    continue;
                }
                // SetAccountMapToPreferences stores the tokens hex-encrypted, and the matching
                // DecryptFromHex restores them here.
                var accessToken = preferences.ParseString(accessTokenKey)?.DecryptFromHex();
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Invalid access token for account " + GetMaskedAccountId(accountId));
                    continue;
                }

                var refreshTokenKey = GetDataKey(environment, accountId, SuffixRefreshToken);
                if (!preferences.HasKey(refreshTokenKey))
                {
                    continue;
                }
                var refreshToken = preferences.ParseString(refreshTokenKey)?.DecryptFromHex();
                if (string.IsNullOrWhiteSpace(refreshToken))
                {
                    Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Invalid refresh token for account " + GetMaskedAccountId(accountId));
                    continue;
                }

                var tokenExpiryTimeUtcInMilliKey = GetDataKey(environment, accountId, SuffixExpiryTimeInMilli);
                if (!preferences.HasKey(tokenExpiryTimeUtcInMilliKey))
                {
                    continue;
                }
                var tokenExpiryTimeUtcInMilli = preferences.ParseLong(tokenExpiryTimeUtcInMilliKey);
                // A negative expiry is logged and stored as 0, which makes the first refresh pass
                // log the account as expired.
                if (tokenExpiryTimeUtcInMilli < 0)
                {
                    Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Invalid token expiry time for account " + GetMaskedAccountId(accountId));
                    tokenExpiryTimeUtcInMilli = 0;
                }

                var lastRefreshAttemptTimeInMilliKey = GetDataKey(environment, accountId, SuffixLastRefreshAttemptTimeInMilli);
                if (!preferences.HasKey(lastRefreshAttemptTimeInMilliKey))
                {
                    continue;
                }
                var lastRefreshAttemptTimeInMilli = preferences.ParseLong(lastRefreshAttemptTimeInMilliKey);
                // A negative last attempt is clamped to 0 without a log.
                if (lastRefreshAttemptTimeInMilli < 0)
                {
                    lastRefreshAttemptTimeInMilli = 0;
                }

                var account = new DefaultAccount()
                    .SetId(accountId)
                    .SetAccessToken(accessToken)
                    .SetRefreshToken(refreshToken)
                    .SetTokenExpiryTimeUtcInMilli(tokenExpiryTimeUtcInMilli)
                    .SetLastRefreshAttemptTimeInMilli(lastRefreshAttemptTimeInMilli)
                    .SetLoginTimeUtcInMilli(accountToUtcInMilliMap[accountId]);
                result.Add(accountId, account);
            }

            return result;
        }

        /// <summary>
        /// A data key is the SHA-1 hex digest of the environment, account id and entry name joined
        /// by underscores. It can only be found by computing it from a known account id.
        /// </summary>
        private static string GetDataKey(string environment, string accountId, string type)
        {
            return Braribex.Vita.Core.Crypto.Sha1.GetInstance().GenerateInHex(environment + "_" + accountId + "_" + type);
        }

        /// <summary>
        /// Builds a localhost redirect URI on a port reported free at call time; returns null when
        /// no port is available.
        /// </summary>
        private static Uri GetDeauthorizationRedirectUri()
        {
            var port = Braribex.Vita.Core.Net.LocalPortManager.GetRandomUnusedPort();
            if (port < 0)
            {
                return null;
            }

            return new Uri($"http://localhost:{port}/");
        }

        /// <summary>
        /// Appends the redirect URI as the redirect_url query parameter of the configured logout
        /// URI; null input gives null.
        /// </summary>
        private static string GetFullDeauthorizationUrl(Uri redirectUri)
        {
            if (redirectUri == null)
            {
                return null;
            }

            var uri = GetLogoutUri();
            if (uri == null)
            {
                return null;
            }

            return uri + @"?redirect_url=" + redirectUri;
        }

        /// <summary>
        /// Id keys keep the raw account id after the hashed environment prefix, which is how
        /// GetAccountMapFromPreferences learns which accounts exist.
        /// </summary>
        private static string GetIdKey(string environment, string accountId)
        {
            return GetIdPrefix(environment) + accountId;
        }

        private static string GetIdPrefix(string environment)
        {
            return Braribex.Vita.Core.Crypto.Sha1.GetInstance().GenerateInHex(PrefixId + environment) + @"_";
        }

        /// <summary>
        /// The configured value, or the built-in default, must be an absolute URI, otherwise the
        /// Uri constructor throws.
        /// </summary>
        private static Uri GetLogoutUri()
        {
            return new Uri(
                Braribex.Vita.Core.Config.Config.GetInstance().Get(
                    @"BraribexTellemexPlatformIdentityLogoutUri",
                    FeatureFactory.Internal.IdentityLogoutUri
                )
            );
        }

        /// <summary>
        /// Log-friendly form: the first eight characters, or eight asterisks for a blank or shorter
        /// id. Example: a twelve-character id logs only its first eight.
        /// </summary>
        private static string GetMaskedAccountId(string accountId)
        {
            return
                string.IsNullOrWhiteSpace(accountId) || accountId.Length < 8
                    ? @"********"
                    : accountId.Substring(0, 8);
        }

        /// <summary>
        /// Reads the configured max interval and falls back to the built-in max when it is below
        /// the configured min. Anything above the built-in max is capped to it, so a configured max
        /// larger than the built-in one ends up equal to the built-in one.
        /// </summary>
        private static int GetMaxTokenCheckIntervalInMilli()
        {
            var result = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                @"BraribexTellemexPlatformIdentityMaxTokenCheckIntervalInMilli",
                FeatureFactory.Internal.IdentityMaxTokenCheckIntervalInMilli
            );

            var min = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                @"BraribexTellemexPlatformIdentityMinTokenCheckIntervalInMilli",
                FeatureFactory.Internal.IdentityMinTokenCheckIntervalInMilli
            );

            if (result < min)
            {
                result = FeatureFactory.Internal.IdentityMaxTokenCheckIntervalInMilli;
            }
            if (result > FeatureFactory.Internal.IdentityMaxTokenCheckIntervalInMilli)
            {
                result = FeatureFactory.Internal.IdentityMaxTokenCheckIntervalInMilli;
            }

            return result;
        }

        /// <summary>
        /// Mirror of GetMaxTokenCheckIntervalInMilli. A configured min above the configured max
        /// falls back to the built-in min, and anything below the built-in min is raised to it, so
        /// the result is never under the built-in min.
        /// </summary>
        private static int GetMinTokenCheckIntervalInMilli()
        {
            var max = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                @"BraribexTellemexPlatformIdentityMaxTokenCheckIntervalInMilli",
                FeatureFactory.Internal.IdentityMaxTokenCheckIntervalInMilli
            );

            var result = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                @"BraribexTellemexPlatformIdentityMinTokenCheckIntervalInMilli",
                FeatureFactory.Internal.IdentityMinTokenCheckIntervalInMilli
            );

            if (max < result)
            {
                result = FeatureFactory.Internal.IdentityMinTokenCheckIntervalInMilli;
            }
            if (result < FeatureFactory.Internal.IdentityMinTokenCheckIntervalInMilli)
            {
                result = FeatureFactory.Internal.IdentityMinTokenCheckIntervalInMilli;
            }

            return result;
        }

        /// <summary>
        /// Due time for the next refresh: the last attempt plus NumberBetweenOneToTenThousand
        /// ten-thousandths of the span to expiry, using integer division before the multiply. An
        /// expiry before the last attempt makes the span negative and pulls the due time before the
        /// last attempt.
        /// </summary>
        private static long GetNextRefreshAttemptTimeInMilli(long lastRefreshAttemptTimeInMilli, long expiryTimeUtcInMilli)
        {
            return lastRefreshAttemptTimeInMilli + (expiryTimeUtcInMilli - lastRefreshAttemptTimeInMilli) / 10000 * NumberBetweenOneToTenThousand;
        }

        /// <summary>
        /// Clamps the configured fraction into the built-in min and max range.
        /// </summary>
        private static int GetNumberBetweenOneToTenThousand()
        {
            var result = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                @"BraribexTellemexPlatformIdentityNumberBetweenOneToTenThousand",
                FeatureFactory.Internal.IdentityNumberBetweenOneToTenThousand
            );

            if (result < FeatureFactory.Internal.IdentityMinNumberBetweenOneToTenThousand)
            {
                result = FeatureFactory.Internal.IdentityMinNumberBetweenOneToTenThousand;
            }
            if (result > FeatureFactory.Internal.IdentityMaxNumberBetweenOneToTenThousand)
            {
                result = FeatureFactory.Internal.IdentityMaxNumberBetweenOneToTenThousand;
            }

            return result;
        }

        /// <summary>
        /// The repository label is PrefixAccount plus the first eight hex characters of the SHA-1
        /// of OnGetRepositoryName. Each repository name override therefore gets its own storage.
        /// </summary>
        private string GetRepositoryLabel()
        {
            var repositoryName = OnGetRepositoryName();
            var sha1 = Braribex.Vita.Core.Crypto.Sha1.GetInstance().GenerateInHex(repositoryName);
            return PrefixAccount + sha1.Substring(0, 8);
        }

        /// <summary>
        /// Starts a listener on the redirect URI and returns it running. It returns null when the
        /// platform lacks HttpListener, when the URI is null, or when Start fails, for example
        /// because the port was taken after it was chosen; a failed listener is closed first.
        /// </summary>
        private static HttpListener GetRunningHttpListener(Uri redirectUri)
        {
            if (!HttpListener.IsSupported)
            {
                return null;
            }

            if (redirectUri == null)
            {
                return null;
            }

            HttpListener result = null;
            try
            {
                result = new HttpListener();
                result.Prefixes.Add(redirectUri.ToString());
                result.Start();
                return result;
            }
            catch (Exception e)
            {
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Can not get available http listener with url: """ + redirectUri + @""", " + e);
                result?.Close();
            }

            return null;
        }

        /// <summary>
        /// Blocks the calling thread: GetContext waits for the next request, and each request is
        /// handed to a pool thread. The loop ends only after a handler has cleared
        /// _shouldKeepListening and another request lets GetContext return.
        /// </summary>
        private void HandleHttpListenerRequest(HttpListener httpListener)
        {
            if (httpListener == null)
            {
                return;
            }

            _shouldKeepListening = true;
            while (_shouldKeepListening)
            {
                ThreadPool.QueueUserWorkItem(OnHandleHttpListenerRequest, httpListener.GetContext());
            }
        }

        /// <summary>
        /// Refresh throttle: returns true when the account's last stamp lies within the 60-second
        /// window ending now. Otherwise it stamps now and returns false. A stamp in the future, for
        /// example after the clock went back, does not block.
        /// </summary>
        private bool ShouldSkipRefreshToken(string accountId)
        {
            var currentTimeUtcInMilli = Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow);
            if (
                _accountRefreshTimeMap.ContainsKey(accountId) &&
                _accountRefreshTimeMap[accountId] <= currentTimeUtcInMilli &&
                _accountRefreshTimeMap[accountId] + _minTokenRefreshIntervalInMilli > currentTimeUtcInMilli
            )
            {
                return true;
            }

            _accountRefreshTimeMap[accountId] = currentTimeUtcInMilli;
            return false;
        }

        /// <summary>
        /// Verification throttle with the same rules as ShouldSkipRefreshToken, using its own map
        /// and window; callers hold _tokenVerificationLock.
        /// </summary>
        private bool ShouldSkipVerifyToken(string accountId)
        {
            var currentTimeUtcInMilli = Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow);
            if (
                _accountVerificationTimeMap.ContainsKey(accountId) &&
                _accountVerificationTimeMap[accountId] <= currentTimeUtcInMilli &&
                _accountVerificationTimeMap[accountId] + _minTokenVerifyIntervalInMilli > currentTimeUtcInMilli
            )
            {
                return true;
            }

            _accountVerificationTimeMap[accountId] = currentTimeUtcInMilli;
            return false;
        }

        /// <summary>
        /// Adds a fully formed account handed in by an importer. A blank id or token, or a negative
        /// expiry, rejects it; an expiry of 0 is accepted. The login time is set to now, an account
        /// with the same id is replaced, the map is saved in the background and listeners are told
        /// of the import.
        /// </summary>
        public bool ImportAccount(DefaultAccount account)
        {
            if (account == null)
            {
                return false;
            }

            var accountId = account.GetId();
            if (string.IsNullOrWhiteSpace(accountId))
            {
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"invalid account id");
                return false;
            }

            if (string.IsNullOrWhiteSpace(account.GetAccessToken()))
            {
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"invalid access token");
                return false;
            }

            if (string.IsNullOrWhiteSpace(account.GetRefreshToken()))
            {
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"invalid refresh token");
                return false;
            }

            if (account.GetTokenExpiryTimeUtcInMilli() < 0)
            {
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"invalid token expiry time");
                return false;
            }

            account.SetLoginTimeUtcInMilli(Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow));

            lock (_accountMapLock)
            {
                _accountMap[accountId] = account;
            }
            UpdateAccountMapInThreadPool();
            NotifyAccountImported(accountId);

            return true;
        }

        /// <summary>
        /// Runs the interactive authorization synchronously, honouring the cancellation token. On
        /// success it stores the client's token through DoCreateAccount; any other status is logged
        /// and returned as AuthorizationError.
        /// </summary>
        protected override AccountResult OnCreateAccount(CancellationToken cancellationToken)
        {
            var client = _oAuth2Factory.GetClient();
            var status = client.Authorize(cancellationToken).Status;
            if (status == OAuth2Client.AuthorizeStatus.Ok)
            {
                return DoCreateAccount(client.GetToken());
            }

            Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Can not authorize account: " + status);
            return new AccountResult
            {
                Status = AccountStatus.AuthorizationError,
            };
        }

        /// <summary>
        /// Async form of OnCreateAccount: it awaits authorization and then stores the token the
        /// same way.
        /// </summary>
        protected override async Task<AccountResult> OnCreateAccountAsync(CancellationToken cancellationToken)
        {
            var client = _oAuth2Factory.GetClient();
            var status = (await client.AuthorizeAsync(cancellationToken).ConfigureAwait(false)).Status;
            if (status == OAuth2Client.AuthorizeStatus.Ok)
            {
                return DoCreateAccount(client.GetToken());
            }

            Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Can not authorize account in async: " + status);
            return new AccountResult
            {
                Status = AccountStatus.AuthorizationError,
            };
        }

        /// <summary>
        /// Signs the browser session out. It picks a free local port, starts a listener on it,
        /// opens the logout page with that port as redirect target, and blocks until the redirect
        /// has been answered. Returns false if any step before the wait fails.
        /// </summary>
        protected virtual bool OnDeauthorize(string accountId)
        {
            var redirectUri = GetDeauthorizationRedirectUri();
            if (redirectUri == null)
            {
                return false;
            }

            var httpListener = GetRunningHttpListener(redirectUri);
            if (httpListener == null)
            {
                return false;
            }

            // The finally clause closes the listener on every path once it has been started,
            // including the early returns inside the try.
            try
            {
                var url = GetFullDeauthorizationUrl(redirectUri);
                if (string.IsNullOrWhiteSpace(url))
                {
                    return false;
                }

                if (!Diagnostics.WebBrowserManager.Launch(new Uri(url)))
                {
                    Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Can not deauthorize on browser");
                    return false;
                }

                HandleHttpListenerRequest(httpListener);
            }
            finally
            {
                CloseHttpListener(httpListener);
            }

            return true;
        }

        /// <summary>
        /// An unknown id counts as already deleted and returns true without deauthorizing.
        /// Otherwise the account leaves the map and the repository is rewritten. The result of the
        /// browser deauthorization then becomes the result of the delete.
        /// </summary>
        protected override bool OnDeleteAccount(string accountId)
        {
            bool removed;
            lock (_accountMapLock)
            {
                if (!_accountMap.ContainsKey(accountId))
                {
                    return true;
                }

                removed = _accountMap.Remove(accountId);
            }

            UpdateAccountMapInThreadPool();
            if (!removed)
            {
                return false;
            }

            return OnDeauthorize(accountId);
        }

        protected override Account OnGetAccount(string accountId)
        {
            Account account;
            lock (_accountMapLock)
            {
                if (!_accountMap.ContainsKey(accountId))
                {
                    return null;
                }

                // Attaches this manager to the stored account before handing it out; the lookup
                // and the attach both happen under the map lock.
                account = _accountMap[accountId].SetAccountManager(this);
            }

            return account;
        }

        protected override List<string> OnGetAccountIds()
        {
            List<string> result;
            lock (_accountMapLock)
            {
                // Returns a copy of the ids, so callers can iterate while accounts are added or
                // removed.
                result = _accountMap?.Keys.ToList() ?? new List<string>();
            }
            return result;
        }

        protected override AccountImporter OnGetAccountImporter()
        {
            // Each call gets a new importer bound to this manager; values set on it reach the map
            // only through ImportAccount.
            return new DefaultAccountImporter(this);
        }

        protected override Uri OnGetWebDomainUri()
        {
            return new Uri(
                Braribex.Vita.Core.Config.Config.GetInstance().Get(
                    @"BraribexTellemexPlatformIdentityWebCookiesUri",
                    FeatureFactory.Internal.IdentityWebCookiesUri
                )
            );
        }

        /// <summary>
        /// Body sent back to the browser after the logout redirect; a null override is sent as an
        /// empty body.
        /// </summary>
        protected virtual string OnGetDeauthorizationMessage()
        {
            return "Deauthorization Success!";
        }

        /// <summary>
        /// Runs on a pool thread for each request the listener accepts. It writes the
        /// deauthorization message with an exact Content-Length, clears _shouldKeepListening, and
        /// two seconds later sends a request to the same URL. That request reaches this listener
        /// and lets the blocked GetContext in HandleHttpListenerRequest return, so the loop sees
        /// the cleared flag.
        /// </summary>
        private void OnHandleHttpListenerRequest(object o)
        {
            var context = o as HttpListenerContext;
            if (context == null)
            {
                return;
            }

            var bytes = Encoding.UTF8.GetBytes(OnGetDeauthorizationMessage() ?? string.Empty);
            var response = context.Response;
            response.ContentLength64 = bytes.Length;
            try
            {
                // Disposing the output stream completes the response. A write failure is only
                // logged, and the flag is still cleared.
                using (var stream = response.OutputStream)
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                }
            }
            catch (Exception e)
            {
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"" + e);
            }

            _shouldKeepListening = false;
            Task.Run(() =>
            {
                var url = context.Request.Url;
                try
                {
                    Thread.Sleep(2000);

                    // Any failure of this wake-up request is swallowed, including the listener
                    // already being closed.
                    HttpWebRequest httpWebRequest = Braribex.Vita.Core.Net.WebRequestFactory.GetInstance().GetHttpWebRequest(url);

                    using (httpWebRequest.GetResponse())
                    {
                        // do nothing
                    }
                }
                catch (Exception)
                {
                    // just ignore all exceptions
                }
            });
        }

        /// <summary>
        /// True when the wait until the next pass is positive.
        /// </summary>
        protected override bool OnRefreshTokens(bool immediately)
        {
            return DoRefreshTokens(immediately) > 0;
        }

        protected override async Task<bool> OnRefreshTokensAsync(bool immediately)
        {
            return await DoRefreshTokensAsync(immediately).ConfigureAwait(false) > 0;
        }

        protected override VerifyAccountResult OnVerifyAccount(string accessToken)
        {
            return DoVerifyAccount(accessToken);
        }

        protected override Task<VerifyAccountResult> OnVerifyAccountAsync(string accessToken)
        {
            return DoVerifyAccountAsync(accessToken);
        }

        /// <summary>
        /// Returns true without a server call when the same account was verified in the last 60
        /// seconds, so frequent callers share one check. Only the throttle check is locked; the
        /// network call runs outside the lock.
        /// </summary>
        protected override bool OnVerifyToken(string accountId)
        {
            lock (_tokenVerificationLock)
            {
                if (ShouldSkipVerifyToken(accountId))
                {
                    return true;
                }
            }

            Log.Logger.GetInstance(typeof(DefaultAccountManager)).Info(@"Verify token for account: " + GetMaskedAccountId(accountId));
            return DoVerifyToken(accountId);
        }

        /// <summary>
        /// Async twin of OnVerifyToken with the same throttle.
        /// </summary>
        protected override async Task<bool> OnVerifyTokenAsync(string accountId)
        {
            lock (_tokenVerificationLock)
            {
                if (ShouldSkipVerifyToken(accountId))
                {
                    return true;
                }
            }

            Log.Logger.GetInstance(typeof(DefaultAccountManager)).Info(@"Verify token in async for account: " + GetMaskedAccountId(accountId));
            return await DoVerifyTokenAsync(accountId).ConfigureAwait(false);
        }



        /// <summary>
        /// Blocking twin of DoRefreshTokensAsync, used by the background loop and by
        /// OnRefreshTokens. Each due account costs one synchronous refresh call, so a pass over
        /// many due accounts takes that many round trips.
        /// </summary>
        private int DoRefreshTokens(bool immediately)
        {
            var currentTimeUtcInMilli = Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow);
            var nextRefreshAttemptTimeInMilli = currentTimeUtcInMilli + _maxTokenCheckIntervalInMilli;



            Dictionary<string, DefaultAccount> newAccountMap;
            lock (_accountMapLock)
            {
                newAccountMap = new Dictionary<string, DefaultAccount>(_accountMap);
            }

            foreach (var accountMapKey in newAccountMap.Keys)
            {
                if (string.IsNullOrWhiteSpace(accountMapKey))
                {
                    continue;
                }

                var account = newAccountMap[accountMapKey];
                if (account == null)
                {
                    continue;
                }

                lock (account)
                {
                    if (ShouldSkipRefreshToken(account.GetId()))
                    {
                        continue;
                    }
                }

                var oldTokenExpiryTimeUtcInMilli = account.GetTokenExpiryTimeUtcInMilli();
                if (oldTokenExpiryTimeUtcInMilli <= currentTimeUtcInMilli)
                {
                    Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Account """ + GetMaskedAccountId(accountMapKey) + @""" expired");
                }

                var refreshAttemptTimeInMilli = GetNextRefreshAttemptTimeInMilli(
                    account.GetLastRefreshAttemptTimeInMilli(),
                    oldTokenExpiryTimeUtcInMilli
                );
                var refreshRemainInMilli = refreshAttemptTimeInMilli - currentTimeUtcInMilli;
                if (refreshRemainInMilli < 0)
                {
                    refreshRemainInMilli = 0;
                }

                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Debug(@"Next refresh in " + (refreshRemainInMilli / 1000) + @" seconds");

                if (immediately || refreshAttemptTimeInMilli < currentTimeUtcInMilli)
                {
                    Log.Logger.GetInstance(typeof(DefaultAccountManager)).Info(@"Try to refresh token for " + GetMaskedAccountId(accountMapKey));

                    var oldRefreshToken = account.GetRefreshToken();
                    // Blocks this thread until the refresh call returns; meanwhile the background
                    // loop can neither sleep nor start another pass.
                    var refreshTokenResult = _oAuth2Factory.GetClient().RefreshToken(oldRefreshToken);
                    var oAuth2TokenInfo = refreshTokenResult.Token;
                    if (oAuth2TokenInfo != null)
                    {
                        account.SetAccessToken(oAuth2TokenInfo.AccessToken)
                            .SetRefreshToken(oAuth2TokenInfo.RefreshToken)
                            .SetTokenExpiryTimeUtcInMilli(currentTimeUtcInMilli + oAuth2TokenInfo.ExpiresIn * 1000)
                            .SetLastRefreshAttemptTimeInMilli(currentTimeUtcInMilli);
                        UpdateAccountMapInThreadPool();
                        NotifyAccountTokenRefreshed(accountMapKey);
                    }
                    else if (refreshTokenResult.Status == OAuth2Client.RefreshTokenStatus.NetworkError)
                    {
                        NotifyNetworkUnavailable();
                    }
                    else if (refreshTokenResult.Status == OAuth2Client.RefreshTokenStatus.ServerError)
                    {
                        NotifyServerUnavailable();
                    }
                    else if (refreshTokenResult.Status == OAuth2Client.RefreshTokenStatus.InvalidOldRefreshToken)
                    {
                        NotifyAccountTokenInvalid(accountMapKey);
                    }
                    else if (oldTokenExpiryTimeUtcInMilli <= currentTimeUtcInMilli)
                    {
                        NotifyAccountTokenInvalid(accountMapKey);
                    }

                    nextRefreshAttemptTimeInMilli = currentTimeUtcInMilli + _minTokenCheckIntervalInMilli;
                }
                else
                {
                    nextRefreshAttemptTimeInMilli = Math.Min(nextRefreshAttemptTimeInMilli, refreshAttemptTimeInMilli);
                }
            }

            // This value feeds Thread.Sleep in RefreshTokenInThreadPool, so it sets the loop's
            // pace directly.
            return Math.Max((int) (nextRefreshAttemptTimeInMilli - currentTimeUtcInMilli), _minTokenCheckIntervalInMilli);
        }

        /// <summary>
        /// Blocking twin of DoVerifyAccountAsync.
        /// </summary>
        private VerifyAccountResult DoVerifyAccount(string accessToken)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return new VerifyAccountResult
                {
                    Status = VerifyAccountStatus.InvalidToken,
                };
            }

            var verifyTokenResult = _oAuth2Factory.GetClient().VerifyToken(accessToken);
            return ParseVerifyAccountResult(verifyTokenResult);
        }

        /// <summary>
        /// Checks a stored account's access token with the server. If the network or server cannot
        /// be reached, the stored expiry decides the answer. An expired token sends the expired
        /// notification. A changed credential, an invalid token or an unknown account sends the
        /// invalid notification. Only Ok returns true; an unknown id or an unrecognized status
        /// returns false.
        /// </summary>
        private bool DoVerifyToken(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId))
            {
                return false;
            }

            Account account = null;
            lock (_accountMapLock)
            {
                if (_accountMap.ContainsKey(accountId))
                {
                    account = _accountMap[accountId];
                }
            }

            if (account == null)
            {
                return false;
            }

            var utcInMilli = Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow);
            var verifyTokenResult = _oAuth2Factory.GetClient().VerifyToken(account.GetAccessToken());
            if (verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.NetworkError)
            {
                NotifyNetworkUnavailable();
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Can not verify token: " + verifyTokenResult.Status);
                return account.GetTokenExpiryTimeUtcInMilli() > utcInMilli;
            }

            if (verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.ServerError)
            {
                NotifyServerUnavailable();
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Can not verify token: " + verifyTokenResult.Status);
                return account.GetTokenExpiryTimeUtcInMilli() > utcInMilli;
            }

            if (verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.CredentialChanged)
            {
                NotifyAccountTokenInvalid(accountId);
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Verify credential changed for account: " + GetMaskedAccountId(accountId));
                return false;
            }

            if (verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.ExpiredToken)
            {
                NotifyAccountTokenExpired(accountId);
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Verify token expired for account: " + GetMaskedAccountId(accountId));
                return false;
            }

            if (verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.InvalidToken)
            {
                NotifyAccountTokenInvalid(accountId);
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Verify token invalid for account: " + GetMaskedAccountId(accountId));
                return false;
            }

            if (verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.NonExistentAccount)
            {
                NotifyAccountTokenInvalid(accountId);
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Verify non-existent account: " + GetMaskedAccountId(accountId));
                return false;
            }

            if (verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.Ok)
            {
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Info(@"Verify token valid for account: " + GetMaskedAccountId(accountId));
                return true;
            }

            Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Unknown token verification error: " + verifyTokenResult.Status);
            return false;
        }

        /// <summary>
        /// Default repository name; override it to keep a separate set of stored accounts.
        /// </summary>
        protected virtual string OnGetRepositoryName()
        {
            return string.Empty;
        }

        /// <summary>
        /// Maps a verification answer to an account result. Only network and server errors raise
        /// notifications here, since the token is not tied to a stored account, and the four
        /// rejection statuses collapse into InvalidToken. Ok also needs an account_id in the
        /// token's Optional data, else InvalidResponse. Any other status yields a default result.
        /// </summary>
        private VerifyAccountResult ParseVerifyAccountResult(OAuth2Client.VerifyTokenResult verifyTokenResult)
        {
            if (verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.NetworkError)
            {
                NotifyNetworkUnavailable();
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Can not verify account: " + verifyTokenResult.Status);
                return new VerifyAccountResult()
                {
                    Status = VerifyAccountStatus.NetworkError,
                };
            }

            if (verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.ServerError)
            {
                NotifyServerUnavailable();
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Can not verify account: " + verifyTokenResult.Status);
                return new VerifyAccountResult()
                {
                    Status = VerifyAccountStatus.ServerError,
                };
            }

            if (verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.CredentialChanged
                || verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.ExpiredToken
                || verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.InvalidToken
                || verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.NonExistentAccount)
            {
                return new VerifyAccountResult()
                {
                    Status = VerifyAccountStatus.InvalidToken,
                };
            }

            if (verifyTokenResult.Status == OAuth2Client.VerifyTokenStatus.Ok)
            {
                var accountId = verifyTokenResult.Token?.Optional[@"account_id"];
                if (string.IsNullOrWhiteSpace(accountId))
                {
                    return new VerifyAccountResult()
                    {
                        Status = VerifyAccountStatus.InvalidResponse,
                    };
                }
                return new VerifyAccountResult()
                {
                    AccountId = accountId,
                    Status = VerifyAccountStatus.Ok,
                };
            }

            Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Unknown account verification error: " + verifyTokenResult.Status);
            return new VerifyAccountResult();
        }

        /// <summary>
        /// Endless loop on a pool thread: each pass's return value is the sleep before the next
        /// one. The loop therefore wakes early when a refresh is near and soon after any attempt.
        /// </summary>
        private void RefreshTokenInThreadPool()
        {
            Task.Run(() =>
            {
                Log.Logger.GetInstance(typeof(DefaultAccountManager)).Info(@"Max refresh interval: " + (_maxTokenCheckIntervalInMilli / 1000) + @" seconds");

                while (true)
                {
                    Thread.Sleep(DoRefreshTokens(false));
                }
            });
        }

        /// <summary>
        /// Rewrites the whole repository. It is cleared, then every account's id key and four data
        /// entries are put, with tokens hex-encrypted, and the result of Commit is returned, so
        /// removed accounts vanish from storage on the next save. A blank environment or label, or
        /// null data, returns false without touching storage.
        /// </summary>
        private static bool SetAccountMapToPreferences(string environment, string repositoryLabel, Dictionary<string, DefaultAccount> data)
        {
            if (string.IsNullOrWhiteSpace(environment) || string.IsNullOrWhiteSpace(repositoryLabel) || data == null)
            {
                return false;
            }

            var preferences = Braribex.Vita.Core.Preference.PreferenceFactory.GetInstance<Braribex.Tellemex.Platform.Preference.PreferenceFactoryImpl>().LoadPreferences(repositoryLabel).Clear();

            foreach (var key in data.Keys)
            {
                // Keys use the account's own id, which ImportAccount, DoCreateAccount and the
                // loader keep equal to its map key.
                var accountId = data[key].GetId();

                var idKey = GetIdKey(environment, accountId);
                var idValue = data[key].GetLoginTimeUtcInMilli();

                var accessTokenKey = GetDataKey(environment, accountId, SuffixAccountToken);
                var accessToken = data[key].GetAccessToken()?.EncryptToHex();

                var refreshTokenKey = GetDataKey(environment, accountId, SuffixRefreshToken);
                var refreshToken = data[key].GetRefreshToken()?.EncryptToHex();

                var expiryTimeInMilliKey = GetDataKey(environment, accountId, SuffixExpiryTimeInMilli);
                var expiryTimeInMilliValue = data[key].GetTokenExpiryTimeUtcInMilli();

                var lastRefreshAttemptTimeInMilliKey = GetDataKey(environment, accountId, SuffixLastRefreshAttemptTimeInMilli);
                var lastRefreshAttemptTimeInMilliValue = data[key].GetLastRefreshAttemptTimeInMilli();

                preferences.Put(idKey, idValue)
                    .Put(accessTokenKey, accessToken)
                    .Put(refreshTokenKey, refreshToken)
                    .Put(expiryTimeInMilliKey, expiryTimeInMilliValue)
                    .Put(lastRefreshAttemptTimeInMilliKey, lastRefreshAttemptTimeInMilliValue);
            }

            return preferences.Commit();
        }

        /// <summary>
        /// Copies the map under its lock, then saves on a pool thread under _preferencesLock, so
        /// concurrent saves never interleave their clear and put steps. Failures are only logged.
        /// </summary>
        private void UpdateAccountMapInThreadPool()
        {
            Task.Run(() =>
            {
                Dictionary<string, DefaultAccount> map;
                lock (_accountMapLock)
                {
                    map = new Dictionary<string, DefaultAccount>(_accountMap);
                }

                lock (_preferencesLock)
                {
                    if (!SetAccountMapToPreferences(_environment, GetRepositoryLabel(), map))
                    {
                        Log.Logger.GetInstance(typeof(DefaultAccountManager)).Error(@"Can not save account data");
                    }
                }
            });
        }


        /// <summary>
        /// Builder handed out by OnGetAccountImporter: callers set the id, tokens and expiry, then
        /// import. The import checks the values and passes a new DefaultAccount to ImportAccount.
        /// </summary>
        public class DefaultAccountImporter : AccountImporter
        {

            private readonly DefaultAccountManager _accountManager;



            private string _accountId;
            private string _accessToken;
            private string _refreshToken;
            /// <summary>
            /// Stays 0 until a positive expiry is set. A value of 0 passes the checks in OnImport
            /// and ImportAccount, and the first refresh pass logs such an account as expired.
            /// </summary>
            private long _tokenExpiryTimeUtcInMilli;



            /// <summary>
            /// A null manager stays null and makes OnImport fail with a log instead of throwing
            /// here.
            /// </summary>
            public DefaultAccountImporter(DefaultAccountManager accountManager)
            {
                if (accountManager != null)
                {
                    _accountManager = accountManager;
                }
            }



            /// <summary>
            /// Checks the collected values in order and returns false at the first one missing;
            /// otherwise the result of ImportAccount decides.
            /// </summary>
            protected override bool OnImport()
            {
                if (string.IsNullOrWhiteSpace(_accountId))
                {
                    Log.Logger.GetInstance(typeof(DefaultAccountManager.DefaultAccountImporter)).Error(@"invalid account id");
                    return false;
                }

                if (string.IsNullOrWhiteSpace(_accessToken))
                {
                    Log.Logger.GetInstance(typeof(DefaultAccountManager.DefaultAccountImporter)).Error(@"invalid access token");
                    return false;
                }

                if (string.IsNullOrWhiteSpace(_refreshToken))
                {
                    Log.Logger.GetInstance(typeof(DefaultAccountManager.DefaultAccountImporter)).Error(@"invalid refresh token");
                    return false;
                }

                if (_tokenExpiryTimeUtcInMilli < 0)
                {
                    Log.Logger.GetInstance(typeof(DefaultAccountManager.DefaultAccountImporter)).Error(@"invalid token expiry time");
                    return false;
                }

                if (_accountManager == null)
                {
                    Log.Logger.GetInstance(typeof(DefaultAccountManager.DefaultAccountImporter)).Error(@"account manager is unavailable");
                    return false;
                }

                // Last refresh attempt and login time are not set here; ImportAccount sets the
                // login time.
                var account = new DefaultAccount()
                    .SetId(_accountId)
                    .SetAccessToken(_accessToken)
                    .SetRefreshToken(_refreshToken)
                    .SetTokenExpiryTimeUtcInMilli(_tokenExpiryTimeUtcInMilli);

                return _accountManager.ImportAccount(account);
            }

            /// <summary>
            /// Blank values are ignored and leave any earlier value in place. The other setters
            /// work the same way, and a non-positive expiry is ignored too.
            /// </summary>
            protected override AccountImporter OnSetAccessToken(string accessToken)
            {
                if (!string.IsNullOrWhiteSpace(accessToken))
                {
                    _accessToken = accessToken;
                }
                return this;
            }

            protected override AccountImporter OnSetId(string accountId)
            {
                if (!string.IsNullOrWhiteSpace(accountId))
                {
                    _accountId = accountId;
                }
                return this;
            }

            protected override AccountImporter OnSetRefreshToken(string refreshToken)
            {
                if (!string.IsNullOrWhiteSpace(refreshToken))
                {
                    _refreshToken = refreshToken;
                }
                return this;
            }

            protected override AccountImporter OnSetTokenExpiryTimeUtcInMilli(long tokenExpiryTimeUtcInMilli)
            {
                if (tokenExpiryTimeUtcInMilli > 0)
                {
                    _tokenExpiryTimeUtcInMilli = tokenExpiryTimeUtcInMilli;
                }
                return this;
            }

        }

    }
}
