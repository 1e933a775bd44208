/*
 * Builds account-bound playtime updaters that upload recorded app play sessions to a remote
 * playtime service and read back the last recorded session for an app. The factory creates a new
 * updater on each request and binds it to an Account or to an id and token pair. On send, the
 * updater resolves the service URI from config or country settings and gets a session token
 * through an RSA provider. It turns that token into an AES key, encrypts a JSON summary of its
 * collected entries, and posts it inside a retry loop. Reading the last playtime resolves its URI
 * the same way and reuses the retry pattern, and the sync and async variants run the same steps in
 * the same order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Factory that hands out DefaultContentPlaytimeUpdater instances. The account data it passes
    /// on comes from the base class, set through one of the two constructors below.
    /// </summary>
    [Obsolete("This class is obsoleted.")]
    internal class DefaultContentPlaytimeUpdaterFactory : ContentPlaytimeUpdaterFactory
    {
        /// <summary>
        /// Keeps an account id and token pair for later updaters. These are used only when no
        /// Account identity is available.
        /// </summary>
        public DefaultContentPlaytimeUpdaterFactory(string accountId, string accountToken) : base(accountId, accountToken)
        {
        }

        /// <summary>
        /// Keeps a full Account, which OnGetContentPlaytimeUpdater prefers over the id and token
        /// pair.
        /// </summary>
        public DefaultContentPlaytimeUpdaterFactory(Account accountIdentity) : base(accountIdentity)
        {
        }

        /// <summary>
        /// Each call builds a new updater, so updaters never share their collected playtime list or
        /// their AccountProxy.
        /// </summary>
        protected override ContentPlaytimeUpdater OnGetContentPlaytimeUpdater()
        {
            var updater = new DefaultContentPlaytimeUpdater();
            // An Account takes precedence. The id and token pair is only a fallback when
            // AccountIdentity is null.
            if (AccountIdentity != null)
            {
                return updater.SetAccount(AccountIdentity);
            }
            return updater.SetAccount(AccountId, AccountToken);
        }

        /// <summary>
        /// Collects playtime entries, sends them encrypted, and queries the last playtime for an
        /// app. Every network call goes through the single AccountProxy owned by this instance.
        /// </summary>
        [Obsolete("This class is obsoleted.")]
        public class DefaultContentPlaytimeUpdater : ContentPlaytimeUpdater
        {
            /// <summary>
            /// The path ends in "?app_id=", so the app id is appended directly as the query value,
            /// exactly as the caller passed it.
            /// </summary>
            private const string LastPlaytimeUriPath = "/api/optimusprime/v1/lastplaytime?app_id=";
            private const string PlaytimeUriPath = "/api/optimusprime/v1/playtime";

            /// <summary>
            /// Holds the account or fallback credentials used for token checks, refreshes, service
            /// requests and country or session lookups. It is set through OnSetAccount before any
            /// send or receive.
            /// </summary>
            private readonly AccountProxy _accountProxy;
            /// <summary>
            /// Entries are only ever appended here. Nothing in this class removes them, so each
            /// send serializes every entry added so far.
            /// </summary>
            private readonly List<ContentPlaytimeInfo> _contentPlaytimeList;

            public DefaultContentPlaytimeUpdater()
            {
                _accountProxy = new AccountProxy();
                _contentPlaytimeList = new List<ContentPlaytimeInfo>();
            }

            /// <summary>
            /// Async counterpart of GetLastPlaytimeServiceUriWith. It differs only in awaiting the
            /// country settings instead of fetching them synchronously.
            /// </summary>
            private static async Task<Uri> GetLastPlaytimeServiceUriWithAsync(AccountProxy accountProxy, string appId)
            {
                var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy)
                        .GetCountrySettingManager()
                        .GetCountrySettingsAsync()
                        .ConfigureAwait(false);
                return DoGetLastPlaytimeServiceUriWith(countrySettings, appId);
            }

            private static async Task<Uri> GetPlaytimeServiceUriWithAsync(AccountProxy accountProxy)
            {
                var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy)
                        .GetCountrySettingManager()
                        .GetCountrySettingsAsync()
                        .ConfigureAwait(false);
                return DoGetPlaytimeServiceUriWith(countrySettings);
            }

            /// <summary>
            /// Picks a base URI in three steps. An explicit config value comes first. If that is
            /// missing, the country settings' "gamification" service base is used. If the result is
            /// still blank, the built-in feature default applies. The lookup path is then appended
            /// to that base.
            /// </summary>
            private static Uri DoGetLastPlaytimeServiceUriWith(CountrySettingManager.CountrySettings countrySettings, string appId)
            {
                var baseUri = Braribex.Vita.Core.Config.Config.GetInstance().Get(
                        "BraribexTellemexPlatformStoreOptimusprimeBaseUri",
                        countrySettings?.GetServiceBaseUri("gamification")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = FeatureFactory.Internal.StoreOptimusprimeBaseUri;
                }
                // TrimEnd removes trailing slashes so the join has exactly one slash. For example,
                // "host/" and "host" both become "host/api/optimusprime/...".
                return new Uri(baseUri.TrimEnd('/') + LastPlaytimeUriPath + appId);
            }

            /// <summary>
            /// Uses the same three-step base URI choice as DoGetLastPlaytimeServiceUriWith, but
            /// with the upload path and no query string.
            /// </summary>
            private static Uri DoGetPlaytimeServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
            {
                var baseUri = Braribex.Vita.Core.Config.Config.GetInstance().Get(
                        "BraribexTellemexPlatformStoreOptimusprimeBaseUri",
                        countrySettings?.GetServiceBaseUri("gamification")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = FeatureFactory.Internal.StoreOptimusprimeBaseUri;
                }
                return new Uri(baseUri.TrimEnd('/') + PlaytimeUriPath);
            }

            /// <summary>
            /// Synchronous URI lookup for reading the last playtime. It fetches country settings
            /// through the proxy's account and delegates to the shared builder.
            /// </summary>
            private static Uri GetLastPlaytimeServiceUriWith(AccountProxy accountProxy, string appId)
            {
                return DoGetLastPlaytimeServiceUriWith(
                        CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings(),
                        appId);
            }

            private static Uri GetPlaytimeServiceUriWith(AccountProxy accountProxy)
            {
                return DoGetPlaytimeServiceUriWith(
                        CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings());
            }

            /// <summary>
            /// Reads the retry count from config and falls back to the feature default when the
            /// value is negative or more than ten times that default. For example, with a default
            /// of 3, a configured 40 exceeds 30 and becomes 3, while 0 is kept and means a single
            /// attempt.
            /// </summary>
            private static int GetPlaytimeConnectionRetryCount()
            {
                var defaultCount = FeatureFactory.Internal.StoreOptimusprimeConnectionRetryCount;
                var count = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                        "BraribexTellemexPlatformStoreOptimusprimeConnectionRetryCount",
                        defaultCount);
                if (count < 0 || count > defaultCount * 10)
                {
                    count = defaultCount;
                }
                return count;
            }

            /// <summary>
            /// Same bounding as the retry count, with a factor of 1000. For example, with a default
            /// of 2 seconds, anything above 2000 or below 0 falls back to 2.
            /// </summary>
            private static int GetPlaytimeConnectionRetryIntervalInSec()
            {
                var defaultInterval = FeatureFactory.Internal.StoreOptimusprimeConnectionRetryIntervalInSec;
                var interval = Braribex.Vita.Core.Config.Config.GetInstance().GetInt(
                        "BraribexTellemexPlatformStoreOptimusprimeConnectionRetryIntervalInSec",
                        defaultInterval);
                if (interval < 0 || interval > defaultInterval * 1000)
                {
                    interval = defaultInterval;
                }
                return interval;
            }

            /// <summary>
            /// Wraps the Base64 ciphertext as the JSON string value of "data", so the JSON library
            /// handles quoting.
            /// </summary>
            private static string GetRequestBody(string data)
            {
                return JsonFactory.GetInstance().CreateJsonObject().Put("data", data).ToString();
            }

            /// <summary>
            /// The condition is always false, so SpinUntil returns only after the full timeout. The
            /// calling thread is held for intervalInSec seconds, including inside the async
            /// methods, and an interval of 0 returns at once.
            /// </summary>
            private static void WaitFor(int intervalInSec)
            {
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(intervalInSec));
            }

            /// <summary>
            /// Turns each collected entry into a JSON object with snake_case keys. Null entries are
            /// skipped, so a list holding only nulls yields an empty array.
            /// </summary>
            private JsonArray CreatePlaytimeArray()
            {
                var playtimeArray = JsonFactory.GetInstance().CreateJsonArray();
                foreach (var info in _contentPlaytimeList)
                {
                    if (info == null)
                    {
                        continue;
                    }
                    playtimeArray.Append(JsonFactory.GetInstance().CreateJsonObject()
                            .Put("app_id", info.AppId)
                            .Put("app_name", info.AppName)
                            .Put("app_type", info.AppType)
                            .Put("end_time", info.EndTime)
                            .Put("hmd_serial", info.HmdSerial)
                            .Put("hmd_type", info.HmdType)
                            .Put("proc_name", info.ProcessName)
                            .Put("start_time", info.StartTime)
                            .Put("status", info.Status));
                }
                return playtimeArray;
            }

            /// <summary>
            /// The "tz" value is the local UTC offset in milliseconds, so UTC+9 gives 32400000.
            /// Hyphens in the locale become underscores, so "en-US" is sent as "en_US".
            /// </summary>
            private static JsonObject CreatePlaytimeData(CountrySettingManager.CountrySettings countrySettings, JsonArray playtimeArray)
            {
                // Null settings leave the country and locale values null.
                return JsonFactory.GetInstance().CreateJsonObject()
                        .Put("country", countrySettings?.GetCountryCode())
                        .Put("locale", countrySettings?.GetLocale().Replace('-', '_'))
                        .Put("machine_id", Braribex.Vita.Core.Runtime.Platform.GetMachineId())
                        .Put("tz", TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMilliseconds)
                        .Put("play_time_list", playtimeArray);
            }

            /// <summary>
            /// The RSA provider must be the same instance passed to the session token request,
            /// since it decrypts the token's Key here. The false argument selects PKCS#1 v1.5
            /// padding instead of OAEP.
            /// </summary>
            private static AesCryptoServiceProvider CreateAesProvider(RSACryptoServiceProvider rsaProvider, SessionTokenManager.SessionToken sessionToken)
            {
                var decryptedKey = rsaProvider.Decrypt(Braribex.Vita.Core.Util.Convert.FromBase64String(sessionToken.Key), false);
                // The decrypted bytes are UTF-8 text that is itself Base64. Decoding that text
                // gives the raw AES key, which must be 16 bytes to match the 128-bit size set
                // below.
                var aesKey = Braribex.Vita.Core.Util.Convert.FromBase64String(Encoding.UTF8.GetString(decryptedKey));
                // The IV is the first 16 bytes of the decrypted, still-encoded text, not of the
                // decoded key. Array.Copy throws if the decrypted data is shorter than 16 bytes.
                var aesIv = new byte[16];
                Array.Copy(decryptedKey, aesIv, 16);
                return new AesCryptoServiceProvider
                {
                    BlockSize = 128,
                    KeySize = 128,
                    Mode = CipherMode.CBC,
                    Padding = PaddingMode.PKCS7,
                    Key = aesKey,
                    IV = aesIv
                };
            }

            /// <summary>
            /// Encrypts the UTF-8 JSON text in one TransformFinalBlock call, which applies the
            /// PKCS7 padding, and returns the ciphertext as Base64. The encryptor is disposed, but
            /// the provider stays with the caller.
            /// </summary>
            private static string Encrypt(AesCryptoServiceProvider aesProvider, JsonObject data)
            {
                using (var aesEncryptor = aesProvider.CreateEncryptor())
                {
                    var plainBytes = Encoding.UTF8.GetBytes(data.ToString());
                    return Braribex.Vita.Core.Util.Convert.ToBase64String(aesEncryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length));
                }
            }

            /// <summary>
            /// Only queues the entry. Nothing is sent until OnSendPlaytime or OnSendPlaytimeAsync
            /// runs.
            /// </summary>
            protected override ContentPlaytimeUpdater OnAddPlaytime(ContentPlaytimeInfo contentPlaytime)
            {
                _contentPlaytimeList.Add(contentPlaytime);
                return this;
            }

            protected override ContentPlaytimeUpdater OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);
                return this;
            }

            /// <summary>
            /// Stores the id and token as fallbacks on the proxy rather than as a full account.
            /// </summary>
            protected override ContentPlaytimeUpdater OnSetAccount(string accountId, string accountToken)
            {
                _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// The steps run in a fixed order: resolve the URI, get a session token bound to a new
            /// RSA provider, derive the AES provider from both, then build, encrypt and post the
            /// data. Both providers are disposed only after SendPlaytimeToUri returns.
            /// </summary>
            protected override SendStatus OnSendPlaytime()
            {
                var playtimeServiceUri = GetPlaytimeServiceUriWith(_accountProxy);
                if (playtimeServiceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentPlaytimeUpdater)).Error("Invalid playtime service URI", "OnSendPlaytime");
                    return SendStatus.InvalidUri;
                }

                using (var rsaProvider = new RSACryptoServiceProvider())
                {
                    // The empty string is passed as the second argument unchanged. A null token
                    // ends the send with InvalidSession before any encryption happens.
                    var sessionToken = SessionTokenManagerFactory.GetInstance(_accountProxy)
                            .GetSessionTokenManager()
                            .GetSessionToken(rsaProvider, "");
                    if (sessionToken == null)
                    {
                        return SendStatus.InvalidSession;
                    }

                    using (var aesProvider = CreateAesProvider(rsaProvider, sessionToken))
                    {
                        var playtimeArray = CreatePlaytimeArray();
                        // Country settings are fetched again here for the country and locale
                        // fields. The earlier fetch inside URI resolution is not reused.
                        var countrySettings = CountrySettingManagerFactory.GetInstance(_accountProxy)
                                .GetCountrySettingManager()
                                .GetCountrySettings();
                        var data = CreatePlaytimeData(countrySettings, playtimeArray);
                        var encryptedData = Encrypt(aesProvider, data);
                        return SendPlaytimeToUri(_accountProxy, playtimeServiceUri, encryptedData, sessionToken.Token);
                    }
                }
            }

            /// <summary>
            /// Async version of OnSendPlaytime with the same order and disposal scope. The token
            /// and country settings are awaited, and the final post goes through
            /// SendPlaytimeToUriAsync.
            /// </summary>
            protected override async Task<SendStatus> OnSendPlaytimeAsync()
            {
                var playtimeServiceUri = await GetPlaytimeServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
                if (playtimeServiceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentPlaytimeUpdater)).Error("Invalid playtime service URI in async", "OnSendPlaytimeAsync");
                    return SendStatus.InvalidUri;
                }

                using (var rsaProvider = new RSACryptoServiceProvider())
                {
                    var sessionToken = await SessionTokenManagerFactory.GetInstance(_accountProxy)
                            .GetSessionTokenManager()
                            .GetSessionTokenAsync(rsaProvider, "")
                            .ConfigureAwait(false);
                    if (sessionToken == null)
                    {
                        return SendStatus.InvalidSession;
                    }

                    using (var aesProvider = CreateAesProvider(rsaProvider, sessionToken))
                    {
                        var playtimeArray = CreatePlaytimeArray();
                        var countrySettings = await CountrySettingManagerFactory.GetInstance(_accountProxy)
                                .GetCountrySettingManager()
                                .GetCountrySettingsAsync()
                                .ConfigureAwait(false);
                        var data = CreatePlaytimeData(countrySettings, playtimeArray);
                        var encryptedData = Encrypt(aesProvider, data);
                        return await SendPlaytimeToUriAsync(_accountProxy, playtimeServiceUri, encryptedData, sessionToken.Token).ConfigureAwait(false);
                    }
                }
            }

            /// <summary>
            /// Returns the first array element that is a JSON object with a non-blank "app_id",
            /// together with its start and end times. Non-object elements are skipped, and the
            /// result is null when no element qualifies, including for an empty array.
            /// </summary>
            private static ReceiveResult ParseLastPlaytime(string content)
            {
                var playtimeArray = JsonFactory.GetInstance().GetJsonArray(content);
                var size = playtimeArray.Size();
                for (var index = 0; index < size; index++)
                {
                    var playtimeObject = playtimeArray.ParseJsonObject(index);
                    if (playtimeObject == null)
                    {
                        continue;
                    }
                    var appId = playtimeObject.ParseString("app_id");
                    if (!string.IsNullOrWhiteSpace(appId))
                    {
                        return new ReceiveResult
                        {
                            Status = ReceiveStatus.Ok,
                            AppId = appId,
                            EndTime = playtimeObject.ParseLong("end_time"),
                            StartTime = playtimeObject.ParseLong("start_time")
                        };
                    }
                }
                return null;
            }

            /// <summary>
            /// Each retry-loop pass ends in one of four ways. A successfully parsed result is
            /// returned. A server error returns ServerError right away. An OK response with
            /// unparsable, non-blank content stops the loop. Anything else waits the interval and
            /// tries again. With a retry count of 2, the loop makes at most three passes.
            /// </summary>
            protected override ReceiveResult OnReceiveLastPlaytime(string appId)
            {
                var serviceUri = GetLastPlaytimeServiceUriWith(_accountProxy, appId);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentPlaytimeUpdater)).Error("Invalid optimusprime service URI", "OnReceiveLastPlaytime");
                    return new ReceiveResult { Status = ReceiveStatus.InvalidUri };
                }

                var retryCount = GetPlaytimeConnectionRetryCount();
                var retryIntervalInSec = GetPlaytimeConnectionRetryIntervalInSec();
                // Content is assigned only on an OK response. A non-OK response that is not a
                // server error therefore leaves it empty and keeps the loop retrying.
                var content = string.Empty;
                for (var i = retryCount; i >= 0; i--)
                {
                    // A failed token check asks the proxy for a refresh, waits, and uses up one of
                    // the passes without sending a request.
                    if (!_accountProxy.TokenVerifyManually())
                    {
                        _accountProxy.RequestTokenRefresh();
                        WaitFor(retryIntervalInSec);
                        continue;
                    }

                    var serviceRequest = _accountProxy.GetServiceRequest(serviceUri);
                    if (serviceRequest == null)
                    {
                        return new ReceiveResult { Status = ReceiveStatus.InvalidUri };
                    }

                    var serviceResponse = serviceRequest.Process();
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = serviceResponse.Content;
                        var result = ParseLastPlaytime(content);
                        if (result != null)
                        {
                            return result;
                        }
                    }
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new ReceiveResult { Status = ReceiveStatus.ServerError };
                    }
                    // Reaching here with non-blank content means the OK body held no usable entry,
                    // so retrying would not help.
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                    WaitFor(retryIntervalInSec);
                }

                // Reached after a break or after every pass is used up. It logs the last content
                // and returns a ReceiveResult with no fields set.
                Logger.GetInstance(typeof(DefaultContentPlaytimeUpdater)).Error("Unexpected response: " + content, "OnReceiveLastPlaytime");
                return new ReceiveResult();
            }

            /// <summary>
            /// Async twin of OnReceiveLastPlaytime with the same exits. The token check and the
            /// request are awaited, while the waits between passes still block the thread.
            /// </summary>
            protected override async Task<ReceiveResult> OnReceiveLastPlaytimeAsync(string appId)
            {
                var serviceUri = await GetLastPlaytimeServiceUriWithAsync(_accountProxy, appId).ConfigureAwait(false);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentPlaytimeUpdater)).Error("Invalid optimusprime service URI in async", "OnReceiveLastPlaytimeAsync");
                    return new ReceiveResult { Status = ReceiveStatus.InvalidUri };
                }

                var retryCount = GetPlaytimeConnectionRetryCount();
                var retryIntervalInSec = GetPlaytimeConnectionRetryIntervalInSec();
                var content = string.Empty;
                for (var i = retryCount; i >= 0; i--)
                {
                    if (!await _accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        _accountProxy.RequestTokenRefresh();
                        WaitFor(retryIntervalInSec);
                        continue;
                    }

                    var serviceRequest = _accountProxy.GetServiceRequest(serviceUri);
                    if (serviceRequest == null)
                    {
                        return new ReceiveResult { Status = ReceiveStatus.InvalidUri };
                    }

                    var serviceResponse = await serviceRequest.ProcessAsync().ConfigureAwait(false);
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = serviceResponse.Content;
                        var result = ParseLastPlaytime(content);
                        if (result != null)
                        {
                            return result;
                        }
                    }
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new ReceiveResult { Status = ReceiveStatus.ServerError };
                    }
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                    WaitFor(retryIntervalInSec);
                }

                Logger.GetInstance(typeof(DefaultContentPlaytimeUpdater)).Error("Unexpected response in async: " + content, "OnReceiveLastPlaytimeAsync");
                return new ReceiveResult();
            }

            /// <summary>
            /// Treats a body as an invalid request when its JSON has code 400 or a message exactly
            /// equal to "Invalid Request", case-sensitive. A body that does not parse as an object
            /// gives code 0 and a null message, so it returns false.
            /// </summary>
            private static bool IsInvalidRequest(string content)
            {
                var responseObject = JsonFactory.GetInstance().GetJsonObject(content);
                var code = responseObject == null ? 0 : responseObject.ParseInt("code");
                var message = JsonFactory.GetInstance().GetJsonObject(content)?.ParseString("message");
                return code == 400 || "Invalid Request".Equals(message);
            }

            /// <summary>
            /// The body becomes {"data": "&lt;base64 ciphertext&gt;"}, and the session token
            /// travels in the x-braribex-op-token header.
            /// </summary>
            private static ServiceRequest PreparePostRequest(ServiceRequest serviceRequest, string encryptedData, string sessionToken)
            {
                return serviceRequest.SetVerb("POST")
                        .SetBody(GetRequestBody(encryptedData))
                        .SetContentType("application/json")
                        .SetCustomHeader("x-braribex-op-token", sessionToken);
            }

            /// <summary>
            /// Blank ciphertext or session token is rejected before any network call. Each pass
            /// builds a new POST request for the same URI and body.
            /// </summary>
            private static SendStatus SendPlaytimeToUri(AccountProxy accountProxy, Uri uri, string encryptedData, string sessionToken)
            {
                if (string.IsNullOrWhiteSpace(encryptedData) || string.IsNullOrWhiteSpace(sessionToken))
                {
                    return SendStatus.InvalidData;
                }

                var retryCount = GetPlaytimeConnectionRetryCount();
                var retryIntervalInSec = GetPlaytimeConnectionRetryIntervalInSec();
                var content = string.Empty;
                for (var i = retryCount; i >= 0; i--)
                {
                    if (!accountProxy.TokenVerifyManually())
                    {
                        accountProxy.RequestTokenRefresh();
                        WaitFor(retryIntervalInSec);
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        return SendStatus.InvalidUri;
                    }

                    var serviceResponse = PreparePostRequest(serviceRequest, encryptedData, sessionToken).Process();
                    // Unlike the receive loop, content is kept from every response, so any
                    // non-blank error body ends the retries after the checks below.
                    content = serviceResponse.Content;
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        return SendStatus.Ok;
                    }
                    // A 400 counts as InvalidRequest only when IsInvalidRequest matches its body.
                    // Other 400s fall through to the server-error and content checks.
                    if (serviceResponse.HttpStatus == HttpStatusCode.BadRequest && IsInvalidRequest(content))
                    {
                        return SendStatus.InvalidRequest;
                    }
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return SendStatus.ServerError;
                    }
                    // A non-blank body that matched none of the outcomes above stops retrying, and
                    // the send reports Unknown. An empty body waits and tries again.
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                    WaitFor(retryIntervalInSec);
                }

                // Covers both a break on unexpected content and running out of passes. Either way,
                // the caller receives Unknown.
                Logger.GetInstance(typeof(DefaultContentPlaytimeUpdater)).Error("Unexpected response: " + content, "SendPlaytimeToUri");
                return SendStatus.Unknown;
            }

            /// <summary>
            /// Async form of SendPlaytimeToUri with the same validation, outcome order and retry
            /// bounds. The token check and the post are awaited.
            /// </summary>
            private static async Task<SendStatus> SendPlaytimeToUriAsync(AccountProxy accountProxy, Uri uri, string encryptedData, string sessionToken)
            {
                if (string.IsNullOrWhiteSpace(encryptedData) || string.IsNullOrWhiteSpace(sessionToken))
                {
                    return SendStatus.InvalidData;
                }

                var retryCount = GetPlaytimeConnectionRetryCount();
                var retryIntervalInSec = GetPlaytimeConnectionRetryIntervalInSec();
                var content = string.Empty;
                for (var i = retryCount; i >= 0; i--)
                {
                    if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        accountProxy.RequestTokenRefresh();
                        WaitFor(retryIntervalInSec);
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        return SendStatus.InvalidUri;
                    }

                    var serviceResponse = await PreparePostRequest(serviceRequest, encryptedData, sessionToken)
                            .ProcessAsync()
                            .ConfigureAwait(false);
                    content = serviceResponse.Content;
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        return SendStatus.Ok;
                    }
                    if (serviceResponse.HttpStatus == HttpStatusCode.BadRequest && IsInvalidRequest(content))
                    {
                        return SendStatus.InvalidRequest;
                    }
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return SendStatus.ServerError;
                    }
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                    WaitFor(retryIntervalInSec);
                }

                Logger.GetInstance(typeof(DefaultContentPlaytimeUpdater)).Error("Unexpected response in async: " + content, "SendPlaytimeToUriAsync");
                return SendStatus.Unknown;
            }
        }
    }
}
