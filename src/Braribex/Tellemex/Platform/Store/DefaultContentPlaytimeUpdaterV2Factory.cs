/*
 * Builds a client that reports VR playtime and heartbeats to a remote playtime service over HTTP.
 * The outer factory creates a fresh nested updater and binds it to either a full account object or
 * a fallback id and token. Each endpoint's URI comes from a configured base URI, or else the
 * country settings' "gamification" service URI, or else a built-in default. For sends, the updater
 * gets a session token, unwraps an AES key with a per-call RSA provider, encrypts a JSON payload
 * and posts it as Base64. Every network call runs in a retry loop that checks the account token
 * first, and the heartbeat, playtime and last-playtime operations each come as a blocking and an
 * async twin with matching logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Identity;
using static Braribex.Tellemex.Platform.Util.FeatureFactory;
using Account = Braribex.Tellemex.Platform.Identity.Account;
using Convert = Braribex.Vita.Core.Util.Convert;

namespace Braribex.Tellemex.Platform.Store
{
    using Platform = Braribex.Vita.Core.Runtime.Platform;

    /// <summary>
    /// Factory that hands out ready-to-use updaters; the account data given to either constructor
    /// is held by the base class and applied to each new updater in OnGetContentPlaytimeUpdater.
    /// </summary>
    internal class DefaultContentPlaytimeUpdaterV2Factory : ContentPlaytimeUpdaterV2Factory
    {
        /// <summary>
        /// Id and token are used only when no account object is set, because
        /// OnGetContentPlaytimeUpdater checks AccountIdentity first.
        /// </summary>
        public DefaultContentPlaytimeUpdaterV2Factory(string accountId, string accountToken)
            : base(accountId, accountToken)
        {
        }

        public DefaultContentPlaytimeUpdaterV2Factory(Account accountIdentity)
            : base(accountIdentity)
        {
        }

        /// <summary>
        /// Each call builds a new updater with its own account proxy and playtime list, so playtime
        /// queued on one updater is never seen by another.
        /// </summary>
        protected override ContentPlaytimeUpdaterV2 OnGetContentPlaytimeUpdater()
        {
            var factory = new DefaultContentPlaytimeUpdaterV2();

            // A non-null account object wins over the id/token pair; the pair becomes the proxy's
            // fallback id and access token in OnSetAccount(string, string).
            return AccountIdentity != null
                ? factory.SetAccount(AccountIdentity)
                : factory.SetAccount(AccountId, AccountToken);
        }

        /// <summary>
        /// Holds one account proxy and a queue of playtime entries, and implements the heartbeat
        /// check, keep-alive, stop, playtime upload and last-playtime query against the playtime
        /// service.
        /// </summary>
        public class DefaultContentPlaytimeUpdaterV2 : ContentPlaytimeUpdaterV2
        {
            /// <summary>
            /// Filled by string.Format in DoGetCheckHeartBeatServiceUriWith with {0} as the app id
            /// and {1} as this machine's id; both are inserted as given, without escaping.
            /// </summary>
            private const string CheckHeartBeatUriPathTemplate = "/api/playtime/v1/heartBeat/vr?appId={0}&machineId={1}";

            private const string KeepHeartBeatUriPath = "/api/playtime/v1/heartBeat/vr";

            /// <summary>
            /// The app id is concatenated directly after the trailing '=' by
            /// DoGetLastPlaytimeServiceUriWith.
            /// </summary>
            private const string LastPlaytimeUriPath = "/api/playtime/v1/lastplaytime/vr?appId=";

            private const string PlaytimeUriPath = "/api/playtime/v1/playtime/vr";

            private const string StopHeartBeatUriPath = "/api/playtime/v1/stopHeartBeat/vr";

            /// <summary>
            /// Shared by every request this updater makes; it supplies token checks, token refresh
            /// and the service request objects, and is also the key used to look up country
            /// settings and session token managers.
            /// </summary>
            private readonly AccountProxy _accountProxy;

            /// <summary>
            /// Entries queued by OnAddPlaytime and serialized by the playtime send methods; nothing
            /// in this class removes them, so a later send includes earlier entries again.
            /// </summary>
            private readonly List<ContentPlaytimeInfo> _contentPlaytimeList;

            public DefaultContentPlaytimeUpdaterV2()
            {
                _accountProxy = new AccountProxy();
                _contentPlaytimeList = new List<ContentPlaytimeInfo>();
            }

            /// <summary>
            /// Async URI lookup: awaits the country settings and passes them to the matching DoGet
            /// builder; the four siblings below differ only in which builder they call.
            /// </summary>
            private static async Task<Uri> GetCheckHeartBeatServiceUriWithAsync(AccountProxy accountProxy, ContentHeartBeatInfo contentHeartBeat)
            {
                var countrySettingManager = await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync()
                    .ConfigureAwait(false);
                return DoGetCheckHeartBeatServiceUriWith(countrySettingManager, contentHeartBeat);
            }
            
            private static async Task<Uri> GetKeepHeartBeatServiceUriWithAsync(AccountProxy accountProxy)
            {
                var countrySettingManager = await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync()
                    .ConfigureAwait(false);
                return DoGetKeepHeartBeatServiceUriWith(countrySettingManager);
            }

            private static async Task<Uri> GetLastPlaytimeServiceUriWithAsync(AccountProxy accountProxy, string appId)
            {
                var countrySettingManager = await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync()
                    .ConfigureAwait(false);
                return DoGetLastPlaytimeServiceUriWith(countrySettingManager, appId);
            }

            private static async Task<Uri> GetPlaytimeServiceUriWithAsync(AccountProxy accountProxy)
            {
                var countrySettingManager = await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync()
                    .ConfigureAwait(false);
                return DoGetPlaytimeServiceUriWith(countrySettingManager);
            }
            
            private static async Task<Uri> GetStopHeartBeatServiceUriWithAsync(AccountProxy accountProxy)
            {
                var countrySettingManager = await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync()
                    .ConfigureAwait(false);
                return DoGetStopHeartBeatServiceUriWith(countrySettingManager);
            }

            /// <summary>
            /// Polls the check-heartbeat endpoint with a GET and turns a successful reply's "ttl"
            /// seconds into milliseconds; a missing app id gives InvalidUri before any network
            /// call.
            /// </summary>
            protected override async Task<CheckHeartBeatResult> OnCheckHeartBeatAsync(ContentHeartBeatInfo contentHeartBeat)
            {
                var serviceUri = await GetCheckHeartBeatServiceUriWithAsync(_accountProxy, contentHeartBeat).ConfigureAwait(false);
                // A null URI here only comes from an empty app id, since the builder returns null
                // in just that case.
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentPlaytimeUpdaterV2)).Error("Invalid heartbeat service URI in async");
                    return new CheckHeartBeatResult
                    {
                        Status = ReceiveStatus.InvalidUri
                    };
                }

                // Both settings are read and range-checked on every call, so configuration changes
                // take effect on the next request.
                var connectionRetryCount = GetPlaytimeConnectionRetryCount();
                var connectionRetryIntervalInSec = GetPlaytimeConnectionRetryIntervalInSec();
                string responseContent = string.Empty;
                // Counts down from the retry count to zero inclusive, so a count of 3 gives up to
                // 4 attempts; an invalid token also uses up an attempt.
                for (var retry = connectionRetryCount; retry >= 0; retry--)
                {
                    // The account token is checked before each attempt so a request is never sent
                    // with a token the proxy already considers invalid.
                    var tokenValid = await _accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false);
                    if (!tokenValid)
                    {
                        // Asks the proxy to refresh the token, then waits one interval so the
                        // refresh has time to finish before the next attempt.
                        _accountProxy.RequestTokenRefresh();
                        // SpinUntil with a condition that is always false just waits the full
                        // timeout, here the interval in seconds, and it holds the thread while it
                        // waits, even inside this async method.
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    // A null request ends the method at once with InvalidUri rather than being
                    // retried.
                    var serviceRequest = _accountProxy.GetServiceRequest(serviceUri);
                    if (serviceRequest == null)
                    {
                        return new CheckHeartBeatResult
                        {
                            Status = ReceiveStatus.InvalidUri
                        };
                    }

                    var serviceResponse = await serviceRequest.ProcessAsync().ConfigureAwait(false);
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        responseContent = serviceResponse.Content;
                        // If the body is not a JSON object, contentObject is null, the
                        // null-conditional chain gives null and the ?? yields 0; a body of
                        // {"ttl":30} gives 30 * 1000 = 30000 ms, and a negative ttl stays negative
                        // here.
                        var contentObject = JsonFactory.GetInstance().GetJsonObject(responseContent);
                        return new CheckHeartBeatResult
                        {
                            Status = ReceiveStatus.Ok,
                            TimeToLiveInMilli = contentObject?.ParseInt("ttl") * 1000 ?? 0
                        };
                    }

                    // A server error stops retrying right away and is reported as is.
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new CheckHeartBeatResult
                        {
                            Status = ReceiveStatus.ServerError
                        };
                    }

                    if (!string.IsNullOrWhiteSpace(responseContent))
                    {
                        break;
                    }

                    // Any other status has left responseContent empty, so the loop waits one
                    // interval and tries again.
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                // Reached once the attempts run out; the result keeps its default field values.
                Logger.GetInstance(typeof(DefaultContentPlaytimeUpdaterV2)).Error("Unexpected response in async: " + responseContent);
                return new CheckHeartBeatResult();
            }

            /// <summary>
            /// Sends the keep-alive heartbeat: resolves the URI, unwraps the session key, encrypts
            /// {appId, machineId, procName} and posts it through the shared blocking sender.
            /// </summary>
            protected override async Task<SendKeepHeartBeatResult> OnSendKeepHeartBeatAsync(ContentHeartBeatInfo contentHeartBeat)
            {
                var heartBeatServiceUri = await GetKeepHeartBeatServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
                if (heartBeatServiceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentPlaytimeUpdaterV2)).Error("Invalid heartbeat service URI in async");
                    return new SendKeepHeartBeatResult
                    {
                        Status = SendStatus.InvalidUri
                    };
                }

                // A fresh RSA provider is created for each send; the same instance is handed to
                // the token manager and then used to decrypt the token key, so both steps must use
                // it, and it is disposed when the send ends.
                using (var rsaProvider = new RSACryptoServiceProvider())
                {
                    // A null session token ends the send with InvalidSession before any
                    // cryptographic work.
                    var sessionToken = await SessionTokenManagerFactory.GetInstance(_accountProxy).GetSessionTokenManager().GetSessionTokenAsync(rsaProvider).ConfigureAwait(false);
                    if (sessionToken == null)
                    {
                        return new SendKeepHeartBeatResult
                        {
                            Status = SendStatus.InvalidSession
                        };
                    }

                    // The Base64 token key is RSA-decrypted with PKCS#1 v1.5 padding (the false
                    // argument); the plaintext is itself a Base64 string in UTF-8 bytes.
                    var decryptSessionTokenKey = rsaProvider.Decrypt(Convert.FromBase64String(sessionToken.Key), false);
                    // Decoding that Base64 text gives the raw AES key; setting Key in the
                    // initializer below replaces the KeySize of 128 with the key's real length, so
                    // a length AES does not accept throws there.
                    var key = Convert.FromBase64String(Encoding.UTF8.GetString(decryptSessionTokenKey));
                    byte[] iv = new byte[16];
                    // The IV is the first 16 bytes of the decrypted Base64 text itself, not of the
                    // decoded key; a plaintext shorter than 16 bytes makes Array.Copy throw.
                    Array.Copy(decryptSessionTokenKey, iv, 16);

                    // AES in CBC mode with PKCS7 padding, so the ciphertext length is the payload
                    // length rounded up to the next multiple of 16 bytes; a 40-byte payload
                    // becomes 48.
                    using (var aesProvider = new AesCryptoServiceProvider { BlockSize = 128, KeySize = 128, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7, Key = key, IV = iv })
                    {
                        var jsonObject = JsonFactory.GetInstance().CreateJsonObject()
                            .Put("appId", contentHeartBeat.AppId)
                            .Put("machineId", Platform.GetMachineId())
                            .Put("procName", contentHeartBeat.ProcessName);
                        using (var aesEncryptor = aesProvider.CreateEncryptor())
                        {
                            // The JSON text is encrypted as UTF-8 in one TransformFinalBlock call,
                            // which also adds the padding, and the ciphertext is Base64-encoded
                            // for the "data" field.
                            var textBytes = Encoding.UTF8.GetBytes(jsonObject.ToString());
                            var dataBase64String = Convert.ToBase64String(aesEncryptor.TransformFinalBlock(textBytes, 0, textBytes.Length));
                            // No async sender exists for keep-alives, so this async method runs
                            // the blocking send, including its retry waits, on the current thread.
                            return SendKeepHeartBeatToUri(_accountProxy, heartBeatServiceUri, dataBase64String, sessionToken.Token);
                        }
                    }
                }
            }

            /// <summary>
            /// Uploads every non-null queued playtime entry together with country, locale, machine
            /// id and time zone offset, encrypted with the session key.
            /// </summary>
            protected override async Task<SendStatus> OnSendPlaytimeAsync()
            {
                var playtimeServiceUri = await GetPlaytimeServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
                if (playtimeServiceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentPlaytimeUpdaterV2)).Error("Invalid playtime service URI in async");
                    return SendStatus.InvalidUri;
                }

                using (var rsaProvider = new RSACryptoServiceProvider())
                {
                    var sessionToken = await SessionTokenManagerFactory.GetInstance(_accountProxy).GetSessionTokenManager().GetSessionTokenAsync(rsaProvider).ConfigureAwait(false);
                    if (sessionToken == null)
                    {
                        return SendStatus.InvalidSession;
                    }

                    var decryptSessionTokenKey = rsaProvider.Decrypt(Convert.FromBase64String(sessionToken.Key), false);
                    var key = Convert.FromBase64String(Encoding.UTF8.GetString(decryptSessionTokenKey));
                    var iv = new byte[16];
                    Array.Copy(decryptSessionTokenKey, iv, 16);

                    using (var aesProvider = new AesCryptoServiceProvider { BlockSize = 128, KeySize = 128, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7, Key = key, IV = iv })
                    {
                        var contentPlaytimeArray = JsonFactory.GetInstance().CreateJsonArray();
                        // The list is read as is; an empty list still sends a payload whose
                        // playTimeList is an empty array.
                        foreach (var contentPlaytime in _contentPlaytimeList)
                        {
                            // Nulls passed to OnAddPlaytime are skipped here rather than
                            // serialized.
                            if (contentPlaytime == null)
                            {
                                continue;
                            }

                            contentPlaytimeArray.Append(JsonFactory.GetInstance().CreateJsonObject()
                                .Put("appId", contentPlaytime.AppId)
                                .Put("appName", contentPlaytime.AppName)
                                .Put("appType", contentPlaytime.AppType)
                                .Put("endTime", contentPlaytime.EndTime)
                                .Put("hmdSerial", contentPlaytime.HmdSerial)
                                .Put("hmdType", contentPlaytime.HmdType)
                                .Put("procName", contentPlaytime.ProcessName)
                                .Put("startTime", contentPlaytime.StartTime)
                                .Put("status", contentPlaytime.Status));
                        }

                        // Country settings may be null; the null-conditional calls below then
                        // leave the country and locale values null.
                        var countrySetting = await CountrySettingManagerFactory.GetInstance(_accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false);

                        // Locale dashes become underscores ("en-US" becomes "en_US"), and tz is
                        // the local UTC offset in milliseconds, so UTC+9 gives 32400000.
                        var jsonObject = JsonFactory.GetInstance().CreateJsonObject()
                            .Put("country", countrySetting?.GetCountryCode())
                            .Put("locale", countrySetting?.GetLocale().Replace('-', '_'))
                            .Put("machineId", Platform.GetMachineId())
                            .Put("tz", TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMilliseconds)
                            .Put("playTimeList", contentPlaytimeArray);
                        using (var aesEncryptor = aesProvider.CreateEncryptor())
                        {
                            var textBytes = Encoding.UTF8.GetBytes(jsonObject.ToString());
                            var dataBase64String = Convert.ToBase64String(aesEncryptor.TransformFinalBlock(textBytes, 0, textBytes.Length));
                            // Unlike the heartbeat sends, playtime has an async sender, so the
                            // request and its status are awaited.
                            return await SendPlaytimeToUriAsync(_accountProxy, playtimeServiceUri, dataBase64String, sessionToken.Token).ConfigureAwait(false);
                        }
                    }
                }
            }

            /// <summary>
            /// Tells the service a heartbeat session has ended; it builds the same encrypted
            /// {appId, machineId, procName} payload as the keep-alive and sends it with the
            /// blocking stop sender.
            /// </summary>
            protected override async Task<SendStatus> OnSendStopHeartBeatAsync(ContentHeartBeatInfo contentHeartBeat)
            {
                var heartBeatServiceUri = await GetStopHeartBeatServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
                if (heartBeatServiceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentPlaytimeUpdaterV2)).Error("Invalid heartbeat service URI in async");
                    return SendStatus.InvalidUri;
                }

                using (var rsaProvider = new RSACryptoServiceProvider())
                {
                    var sessionToken = await SessionTokenManagerFactory.GetInstance(_accountProxy).GetSessionTokenManager().GetSessionTokenAsync(rsaProvider).ConfigureAwait(false);
                    if (sessionToken == null)
                    {
                        return SendStatus.InvalidSession;
                    }

                    var decryptSessionTokenKey = rsaProvider.Decrypt(Convert.FromBase64String(sessionToken.Key), false);
                    var key = Convert.FromBase64String(Encoding.UTF8.GetString(decryptSessionTokenKey));
                    byte[] iv = new byte[16];
                    Array.Copy(decryptSessionTokenKey, iv, 16);

                    using (var aesProvider = new AesCryptoServiceProvider { BlockSize = 128, KeySize = 128, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7, Key = key, IV = iv })
                    {
                        var jsonObject = JsonFactory.GetInstance().CreateJsonObject()
                            .Put("appId", contentHeartBeat.AppId)
                            .Put("machineId", Platform.GetMachineId())
                            .Put("procName", contentHeartBeat.ProcessName);
                        using (var aesEncryptor = aesProvider.CreateEncryptor())
                        {
                            var textBytes = Encoding.UTF8.GetBytes(jsonObject.ToString());
                            var dataBase64String = Convert.ToBase64String(aesEncryptor.TransformFinalBlock(textBytes, 0, textBytes.Length));
                            return SendStopHeartBeatToUri(_accountProxy, heartBeatServiceUri, dataBase64String, sessionToken.Token);
                        }
                    }
                }
            }

            /// <summary>
            /// The config key "BraribexTellemexPlatformStorePlaytimeBaseUri" overrides the
            /// country's "gamification" URI, which is passed as the default; if both are blank the
            /// built-in base is used.
            /// </summary>
            private static Uri DoGetCheckHeartBeatServiceUriWith(CountrySettingManager.CountrySettings countrySettings, ContentHeartBeatInfo contentHeartBeat)
            {
                var playtimeBaseUri = Config.GetInstance().Get("BraribexTellemexPlatformStorePlaytimeBaseUri", countrySettings?.GetServiceBaseUri("gamification")?.ToString());
                if (string.IsNullOrWhiteSpace(playtimeBaseUri))
                {
                    playtimeBaseUri = Internal.StorePlaytimeBaseUri;
                }

                // Returns null for a null heartbeat or an empty app id, which callers turn into
                // InvalidUri.
                var appId = contentHeartBeat?.AppId;
                return string.IsNullOrEmpty(appId)
                    ? null
                    : new Uri(string.Format(playtimeBaseUri.TrimEnd('/') + CheckHeartBeatUriPathTemplate, appId, Platform.GetMachineId()));
            }

            /// <summary>
            /// Same base URI resolution as the check builder; the result is the fixed keep-alive
            /// path with no query.
            /// </summary>
            private static Uri DoGetKeepHeartBeatServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
            {
                var playtimeBaseUri = Config.GetInstance().Get("BraribexTellemexPlatformStorePlaytimeBaseUri", countrySettings?.GetServiceBaseUri("gamification")?.ToString());
                if (string.IsNullOrWhiteSpace(playtimeBaseUri))
                {
                    playtimeBaseUri = Internal.StorePlaytimeBaseUri;
                }
                return new Uri(playtimeBaseUri.TrimEnd('/') + KeepHeartBeatUriPath);
            }

            /// <summary>
            /// The app id is appended without validation, so a null or empty id still yields a URI
            /// ending in "appId=".
            /// </summary>
            private static Uri DoGetLastPlaytimeServiceUriWith(CountrySettingManager.CountrySettings countrySettings, string appId)
            {
                var playtimeBaseUri = Config.GetInstance().Get("BraribexTellemexPlatformStorePlaytimeBaseUri", countrySettings?.GetServiceBaseUri("gamification")?.ToString());
                if (string.IsNullOrWhiteSpace(playtimeBaseUri))
                {
                    playtimeBaseUri = Internal.StorePlaytimeBaseUri;
                }
                return new Uri(playtimeBaseUri.TrimEnd('/') + LastPlaytimeUriPath + appId);
            }

            /// <summary>
            /// Same base URI resolution, followed by the fixed playtime upload path.
            /// </summary>
            private static Uri DoGetPlaytimeServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
            {
                var playtimeBaseUri = Config.GetInstance().Get("BraribexTellemexPlatformStorePlaytimeBaseUri", countrySettings?.GetServiceBaseUri("gamification")?.ToString());
                if (string.IsNullOrWhiteSpace(playtimeBaseUri))
                {
                    playtimeBaseUri = Internal.StorePlaytimeBaseUri;
                }
                return new Uri(playtimeBaseUri.TrimEnd('/') + PlaytimeUriPath);
            }
            
            /// <summary>
            /// Same base URI resolution, followed by the fixed stop-heartbeat path.
            /// </summary>
            private static Uri DoGetStopHeartBeatServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
            {
                var playtimeBaseUri = Config.GetInstance().Get("BraribexTellemexPlatformStorePlaytimeBaseUri", countrySettings?.GetServiceBaseUri("gamification")?.ToString());
                if (string.IsNullOrWhiteSpace(playtimeBaseUri))
                {
                    playtimeBaseUri = Internal.StorePlaytimeBaseUri;
                }
                return new Uri(playtimeBaseUri.TrimEnd('/') + StopHeartBeatUriPath);
            }

            /// <summary>
            /// Blocking URI lookups: these read country settings with the synchronous
            /// GetCountrySettings and otherwise match the async versions above.
            /// </summary>
            private static Uri GetCheckHeartBeatServiceUriWith(AccountProxy accountProxy, ContentHeartBeatInfo contentHeartBeat)
            {
                return DoGetCheckHeartBeatServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings(), contentHeartBeat);
            }

            private static Uri GetKeepHeartBeatServiceUriWith(AccountProxy accountProxy)
            {
                return DoGetKeepHeartBeatServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings());
            }

            private static Uri GetLastPlaytimeServiceUriWith(AccountProxy accountProxy, string appId)
            {
                return DoGetLastPlaytimeServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings(), appId);
            }

            /// <summary>
            /// Retry count from config, falling back to the built-in default when the value is
            /// negative or above ten times the default; with a default of 3, 30 is kept and 31
            /// becomes 3.
            /// </summary>
            private static int GetPlaytimeConnectionRetryCount()
            {
                var defaultPlaytimeConnectionRetryCount = Internal.StorePlaytimeConnectionRetryCount;
                var playtimeConnectionRetryCount = Config.GetInstance().GetInt("BraribexTellemexPlatformStorePlaytimeConnectionRetryCount", defaultPlaytimeConnectionRetryCount);
                // A default of 0 makes the upper bound 0, so any positive configured count falls
                // back to 0, which means a single attempt.
                if (playtimeConnectionRetryCount < 0 || playtimeConnectionRetryCount > defaultPlaytimeConnectionRetryCount * 10)
                {
                    playtimeConnectionRetryCount = defaultPlaytimeConnectionRetryCount;
                }

                return playtimeConnectionRetryCount;
            }

            /// <summary>
            /// Retry interval in seconds from config, falling back to the built-in default when
            /// negative or above a thousand times the default; 0 is accepted and means no wait
            /// between attempts.
            /// </summary>
            private static int GetPlaytimeConnectionRetryIntervalInSec()
            {
                var defaultPlaytimeConnectionRetryIntervalInSec = Internal.StorePlaytimeConnectionRetryIntervalInSec;
                var playtimeConnectionRetryIntervalInSec = Config.GetInstance().GetInt("BraribexTellemexPlatformStorePlaytimeConnectionRetryIntervalInSec",
                    defaultPlaytimeConnectionRetryIntervalInSec);
                if (playtimeConnectionRetryIntervalInSec < 0 || playtimeConnectionRetryIntervalInSec > defaultPlaytimeConnectionRetryIntervalInSec * 1000)
                {
                    playtimeConnectionRetryIntervalInSec = defaultPlaytimeConnectionRetryIntervalInSec;
                }

                return playtimeConnectionRetryIntervalInSec;
            }

            private static Uri GetPlaytimeServiceUriWith(AccountProxy accountProxy)
            {
                return DoGetPlaytimeServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings());
            }

            /// <summary>
            /// Wraps the Base64 ciphertext as the body {"data": "..."} used by every POST in this
            /// class.
            /// </summary>
            private static string GetRequestBody(string data)
            {
                return JsonFactory.GetInstance().CreateJsonObject().Put("data", data).ToString();
            }
            
            private static Uri GetStopHeartBeatServiceUriWith(AccountProxy accountProxy)
            {
                return DoGetStopHeartBeatServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings());
            }

            /// <summary>
            /// Appends without copying or checks, so duplicates and nulls are kept; the updater is
            /// returned so calls can be chained.
            /// </summary>
            protected override ContentPlaytimeUpdaterV2 OnAddPlaytime(ContentPlaytimeInfo contentPlaytime)
            {
                _contentPlaytimeList.Add(contentPlaytime);
                return this;
            }

            /// <summary>
            /// Blocking twin of OnCheckHeartBeatAsync, with the same URI rule, retry loop, ttl
            /// conversion and results.
            /// </summary>
            protected override CheckHeartBeatResult OnCheckHeartBeat(ContentHeartBeatInfo contentHeartBeat)
            {
                var serviceUri = GetCheckHeartBeatServiceUriWith(_accountProxy, contentHeartBeat);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentPlaytimeUpdaterV2)).Error("Invalid heartbeat service URI");
                    return new CheckHeartBeatResult
                    {
                        Status = ReceiveStatus.InvalidUri
                    };
                }

                var connectionRetryCount = GetPlaytimeConnectionRetryCount();
                var connectionRetryIntervalInSec = GetPlaytimeConnectionRetryIntervalInSec();
                string responseContent = string.Empty;
                for (var retry = connectionRetryCount; retry >= 0; retry--)
                {
                    var tokenValid = _accountProxy.TokenVerifyManually();
                    if (!tokenValid)
                    {
                        _accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = _accountProxy.GetServiceRequest(serviceUri);
                    if (serviceRequest == null)
                    {
                        return new CheckHeartBeatResult
                        {
                            Status = ReceiveStatus.InvalidUri
                        };
                    }

                    var serviceResponse = serviceRequest.Process();
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        responseContent = serviceResponse.Content;
                        var contentObject = JsonFactory.GetInstance().GetJsonObject(responseContent);
                        return new CheckHeartBeatResult
                        {
                            Status = ReceiveStatus.Ok,
                            TimeToLiveInMilli = contentObject?.ParseInt("ttl") * 1000 ?? 0
                        };
                    }

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new CheckHeartBeatResult
                        {
                            Status = ReceiveStatus.ServerError
                        };
                    }

                    if (!string.IsNullOrWhiteSpace(responseContent))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                Logger.GetInstance(typeof(DefaultContentPlaytimeUpdaterV2)).Error("Unexpected response: " + responseContent);
                return new CheckHeartBeatResult();
            }

            /// <summary>
            /// Blocking twin of OnSendKeepHeartBeatAsync: same key unwrapping, payload and sender.
            /// </summary>
            protected override SendKeepHeartBeatResult OnSendKeepHeartBeat(ContentHeartBeatInfo contentHeartBeat)
            {
                var heartBeatServiceUri = GetKeepHeartBeatServiceUriWith(_accountProxy);
                if (heartBeatServiceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentPlaytimeUpdaterV2)).Error("Invalid heartbeat service URI");
                    return new SendKeepHeartBeatResult
                    {
                        Status = SendStatus.InvalidUri
                    };
                }

                using (var rsaProvider = new RSACryptoServiceProvider())
                {
                    var sessionToken = SessionTokenManagerFactory.GetInstance(_accountProxy).GetSessionTokenManager().GetSessionToken(rsaProvider);
                    if (sessionToken == null)
                    {
                        return new SendKeepHeartBeatResult
                        {
                            Status = SendStatus.InvalidSession
                        };
                    }

                    var decryptSessionTokenKey = rsaProvider.Decrypt(Convert.FromBase64String(sessionToken.Key), false);
                    var key = Convert.FromBase64String(Encoding.UTF8.GetString(decryptSessionTokenKey));
                    byte[] iv = new byte[16];
                    Array.Copy(decryptSessionTokenKey, iv, 16);

                    using (var aesProvider = new AesCryptoServiceProvider { BlockSize = 128, KeySize = 128, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7, Key = key, IV = iv })
                    {
                        var jsonObject = JsonFactory.GetInstance().CreateJsonObject()
                            .Put("appId", contentHeartBeat.AppId)
                            .Put("machineId", Platform.GetMachineId())
                            .Put("procName", contentHeartBeat.ProcessName);
                        using (var aesEncryptor = aesProvider.CreateEncryptor())
                        {
                            var textBytes = Encoding.UTF8.GetBytes(jsonObject.ToString());
                            var dataBase64String = Convert.ToBase64String(aesEncryptor.TransformFinalBlock(textBytes, 0, textBytes.Length));
                            return SendKeepHeartBeatToUri(_accountProxy, heartBeatServiceUri, dataBase64String, sessionToken.Token);
                        }
                    }
                }
            }

            /// <summary>
            /// Blocking twin of OnSendPlaytimeAsync, with the same payload, except that it reads
            /// country settings synchronously and sends through SendPlaytimeToUri.
            /// </summary>
            protected override SendStatus OnSendPlaytime()
            {
                var playtimeServiceUri = GetPlaytimeServiceUriWith(_accountProxy);
                if (playtimeServiceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentPlaytimeUpdaterV2)).Error("Invalid playtime service URI");
                    return SendStatus.InvalidUri;
                }

                using (var rsaProvider = new RSACryptoServiceProvider())
                {
                    var sessionToken = SessionTokenManagerFactory.GetInstance(_accountProxy).GetSessionTokenManager().GetSessionToken(rsaProvider);
                    if (sessionToken == null)
                    {
                        return SendStatus.InvalidSession;
                    }

                    var decryptSessionTokenKey = rsaProvider.Decrypt(Convert.FromBase64String(sessionToken.Key), false);
                    var key = Convert.FromBase64String(Encoding.UTF8.GetString(decryptSessionTokenKey));
                    var iv = new byte[16];
                    Array.Copy(decryptSessionTokenKey, iv, 16);

                    using (var aesProvider = new AesCryptoServiceProvider { BlockSize = 128, KeySize = 128, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7, Key = key, IV = iv })
                    {
                        var contentPlaytimeArray = JsonFactory.GetInstance().CreateJsonArray();
                        foreach (var contentPlaytime in _contentPlaytimeList)
                        {
                            if (contentPlaytime == null)
                            {
                                continue;
                            }

                            contentPlaytimeArray.Append(JsonFactory.GetInstance().CreateJsonObject()
                                .Put("appId", contentPlaytime.AppId)
                                .Put("appName", contentPlaytime.AppName)
                                .Put("appType", contentPlaytime.AppType)
                                .Put("endTime", contentPlaytime.EndTime)
                                .Put("hmdSerial", contentPlaytime.HmdSerial)
                                .Put("hmdType", contentPlaytime.HmdType)
                                .Put("procName", contentPlaytime.ProcessName)
                                .Put("startTime", contentPlaytime.StartTime)
                                .Put("status", contentPlaytime.Status));
                        }
                        
                        var countrySetting = CountrySettingManagerFactory.GetInstance(_accountProxy).GetCountrySettingManager().GetCountrySettings();

                        var jsonObject = JsonFactory.GetInstance().CreateJsonObject()
                            .Put("country", countrySetting?.GetCountryCode())
                            .Put("locale", countrySetting?.GetLocale().Replace('-', '_'))
                            .Put("machineId", Platform.GetMachineId())
                            .Put("tz", TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMilliseconds)
                            .Put("playTimeList", contentPlaytimeArray);
                        using (var aesEncryptor = aesProvider.CreateEncryptor())
                        {
                            var textBytes = Encoding.UTF8.GetBytes(jsonObject.ToString());
                            var dataBase64String = Convert.ToBase64String(aesEncryptor.TransformFinalBlock(textBytes, 0, textBytes.Length));
                            return SendPlaytimeToUri(_accountProxy, playtimeServiceUri, dataBase64String, sessionToken.Token);
                        }
                    }
                }
            }

            /// <summary>
            /// Blocking twin of OnSendStopHeartBeatAsync with the same payload and sender.
            /// </summary>
            protected override SendStatus OnSendStopHeartBeat(ContentHeartBeatInfo contentHeartBeat)
            {
                var heartBeatServiceUri = GetStopHeartBeatServiceUriWith(_accountProxy);
                if (heartBeatServiceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentPlaytimeUpdaterV2)).Error("Invalid heartbeat service URI");
                    return SendStatus.InvalidUri;
                }

                using (var rsaProvider = new RSACryptoServiceProvider())
                {
                    var sessionToken = SessionTokenManagerFactory.GetInstance(_accountProxy).GetSessionTokenManager().GetSessionToken(rsaProvider);
                    if (sessionToken == null)
                    {
                        return SendStatus.InvalidSession;
                    }

                    var decryptSessionTokenKey = rsaProvider.Decrypt(Convert.FromBase64String(sessionToken.Key), false);
                    var key = Convert.FromBase64String(Encoding.UTF8.GetString(decryptSessionTokenKey));
                    byte[] iv = new byte[16];
                    Array.Copy(decryptSessionTokenKey, iv, 16);

                    using (var aesProvider = new AesCryptoServiceProvider { BlockSize = 128, KeySize = 128, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7, Key = key, IV = iv })
                    {
                        var jsonObject = JsonFactory.GetInstance().CreateJsonObject()
                            .Put("appId", contentHeartBeat.AppId)
                            .Put("machineId", Platform.GetMachineId())
                            .Put("procName", contentHeartBeat.ProcessName);
                        using (var aesEncryptor = aesProvider.CreateEncryptor())
                        {
                            var textBytes = Encoding.UTF8.GetBytes(jsonObject.ToString());
                            var dataBase64String = Convert.ToBase64String(aesEncryptor.TransformFinalBlock(textBytes, 0, textBytes.Length));
                            return SendStopHeartBeatToUri(_accountProxy, heartBeatServiceUri, dataBase64String, sessionToken.Token);
                        }
                    }
                }
            }

            /// <summary>
            /// Binds the shared proxy to a full account; every later request and token check goes
            /// through it.
            /// </summary>
            protected override ContentPlaytimeUpdaterV2 OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);
                return this;
            }

            /// <summary>
            /// Sets the id and token as the proxy's fallback values rather than as a full account.
            /// </summary>
            protected override ContentPlaytimeUpdaterV2 OnSetAccount(string accountId, string accountToken)
            {
                _accountProxy
                    .SetFallbackAccountId(accountId)
                    .SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// Fetches the last recorded playtime for an app with a GET and maps appId, endTime,
            /// machineId and startTime into the result.
            /// </summary>
            protected override ReceiveResult OnReceiveLastPlaytime(string appId)
            {
                var serviceUri = GetLastPlaytimeServiceUriWith(_accountProxy, appId);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentPlaytimeUpdaterV2)).Error("Invalid playtime service URI");
                    return new ReceiveResult
                    {
                        Status = ReceiveStatus.InvalidUri
                    };
                }

                var connectionRetryCount = GetPlaytimeConnectionRetryCount();
                var connectionRetryIntervalInSec = GetPlaytimeConnectionRetryIntervalInSec();
                string responseContent = string.Empty;
                for (var retry = connectionRetryCount; retry >= 0; retry--)
                {
                    var tokenValid = _accountProxy.TokenVerifyManually();
                    if (!tokenValid)
                    {
                        _accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = _accountProxy.GetServiceRequest(serviceUri);
                    if (serviceRequest == null)
                    {
                        return new ReceiveResult
                        {
                            Status = ReceiveStatus.InvalidUri
                        };
                    }

                    var serviceResponse = serviceRequest.Process();
                    // An OK reply whose body is not JSON or has a blank appId leaves this branch
                    // without returning and without waiting, so the next attempt starts at once.
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        responseContent = serviceResponse.Content;
                        var contentObject = JsonFactory.GetInstance().GetJsonObject(responseContent);
                        if (contentObject != null)
                        {
                            var playAppId = contentObject.ParseString("appId");
                            // A blank appId counts as "no playtime yet" and is retried rather than
                            // returned as Ok.
                            if (!string.IsNullOrWhiteSpace(playAppId))
                            {
                                return new ReceiveResult
                                {
                                    Status = ReceiveStatus.Ok,
                                    AppId = playAppId,
                                    EndTime = contentObject.ParseLong("endTime"),
                                    MachineId = contentObject.ParseString("machineId"),
                                    StartTime = contentObject.ParseLong("startTime")
                                };
                            }
                        }
                    }
                    else
                    {
                        // Non-OK replies follow the usual order: a server error returns, a
                        // non-empty body ends the loop, and anything else waits one interval.
                        if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                        {
                            return new ReceiveResult
                            {
                                Status = ReceiveStatus.ServerError
                            };
                        }

                        // responseContent is set only in the OK branch, so it is non-empty here
                        // only after an earlier OK reply that lacked a usable appId.
                        if (!string.IsNullOrWhiteSpace(responseContent))
                        {
                            break;
                        }

                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                    }
                }

                Logger.GetInstance(typeof(DefaultContentPlaytimeUpdaterV2)).Error("Unexpected response: " + responseContent);
                return new ReceiveResult();
            }

            /// <summary>
            /// Async twin of OnReceiveLastPlaytime; token checks and the request are awaited, but
            /// the retry waits still hold the thread.
            /// </summary>
            protected override async Task<ReceiveResult> OnReceiveLastPlaytimeAsync(string appId)
            {
                var serviceUri = await GetLastPlaytimeServiceUriWithAsync(_accountProxy, appId).ConfigureAwait(false);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentPlaytimeUpdaterV2)).Error("Invalid playtime service URI in async");
                    return new ReceiveResult
                    {
                        Status = ReceiveStatus.InvalidUri
                    };
                }

                var connectionRetryCount = GetPlaytimeConnectionRetryCount();
                var connectionRetryIntervalInSec = GetPlaytimeConnectionRetryIntervalInSec();
                string responseContent = string.Empty;
                for (var retry = connectionRetryCount; retry >= 0; retry--)
                {
                    var tokenValid = await _accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false);
                    if (!tokenValid)
                    {
                        _accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = _accountProxy.GetServiceRequest(serviceUri);
                    if (serviceRequest == null)
                    {
                        return new ReceiveResult
                        {
                            Status = ReceiveStatus.InvalidUri
                        };
                    }

                    var serviceResponse = await serviceRequest.ProcessAsync().ConfigureAwait(false);
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        responseContent = serviceResponse.Content;
                        var contentObject = JsonFactory.GetInstance().GetJsonObject(responseContent);
                        if (contentObject != null)
                        {
                            var playAppId = contentObject.ParseString("appId");
                            if (!string.IsNullOrWhiteSpace(playAppId))
                            {
                                return new ReceiveResult
                                {
                                    Status = ReceiveStatus.Ok,
                                    AppId = playAppId,
                                    EndTime = contentObject.ParseLong("endTime"),
                                    MachineId = contentObject.ParseString("machineId"),
                                    StartTime = contentObject.ParseLong("startTime")
                                };
                            }
                        }
                    }
                    else
                    {
                        if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                        {
                            return new ReceiveResult
                            {
                                Status = ReceiveStatus.ServerError
                            };
                        }

                        if (!string.IsNullOrWhiteSpace(responseContent))
                        {
                            break;
                        }

                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                    }
                }

                Logger.GetInstance(typeof(DefaultContentPlaytimeUpdaterV2)).Error("Unexpected response in async: " + responseContent);
                return new ReceiveResult();
            }

            /// <summary>
            /// Shared POST loop for keep-alives: it sends the encrypted body with the session token
            /// header and maps the reply into a status plus a time-to-live in milliseconds.
            /// </summary>
            private static SendKeepHeartBeatResult SendKeepHeartBeatToUri(AccountProxy accountProxy, Uri uri, string encryptedData, string sessionToken)
            {
                // Blank ciphertext or a blank session token fails with InvalidData before any
                // token check or request.
                if (string.IsNullOrWhiteSpace(encryptedData) || string.IsNullOrWhiteSpace(sessionToken))
                {
                    return new SendKeepHeartBeatResult
                    {
                        Status = SendStatus.InvalidData
                    };
                }

                var connectionRetryCount = GetPlaytimeConnectionRetryCount();
                var connectionRetryIntervalInSec = GetPlaytimeConnectionRetryIntervalInSec();
                string responseContent = string.Empty;
                for (var retry = connectionRetryCount; retry >= 0; retry--)
                {
                    var tokenValid = accountProxy.TokenVerifyManually();
                    if (!tokenValid)
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        return new SendKeepHeartBeatResult
                        {
                            Status = SendStatus.InvalidUri
                        };
                    }

                    // Each attempt builds a fresh request from the proxy, carrying the JSON body
                    // and the session token in the X-BRARIBEX-OP-Token header.
                    var serviceResponse = serviceRequest
                        .SetVerb("POST")
                        .SetBody(GetRequestBody(encryptedData))
                        .SetContentType("application/json")
                        .SetCustomHeader("X-BRARIBEX-OP-Token", sessionToken)
                        .Process();

                    // The body is kept before the status checks, so the final log and the break
                    // test below see the latest reply.
                    responseContent = serviceResponse.Content;
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        // Seconds are clamped to at least 0 before conversion; {"ttl":-5} yields 0
                        // ms, {"ttl":20} yields 20000 ms, and a non-JSON body yields 0.
                        var timeToLiveInSec = JsonFactory.GetInstance().GetJsonObject(responseContent)?.ParseInt("ttl") ?? 0;
                        if (timeToLiveInSec < 0)
                        {
                            timeToLiveInSec = 0;
                        }

                        return new SendKeepHeartBeatResult
                        {
                            Status = SendStatus.Ok,
                            TimeToLiveInMilli = timeToLiveInSec * 1000
                        };
                    }

                    // A 400 reply counts as InvalidRequest only if its JSON has code 400 or the
                    // message "Invalid Request"; otherwise it falls through to the checks below.
                    if (serviceResponse.HttpStatus == HttpStatusCode.BadRequest)
                    {
                        var code = JsonFactory.GetInstance().GetJsonObject(responseContent)?.ParseInt("code") ?? 0;
                        var message = JsonFactory.GetInstance().GetJsonObject(responseContent)?.ParseString("message");
                        if (code == 400 || "Invalid Request".Equals(message))
                        {
                            return new SendKeepHeartBeatResult
                            {
                                Status = SendStatus.InvalidRequest
                            };
                        }
                    }

                    // Server errors and unavailable servers end the loop at once with their own
                    // statuses.
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new SendKeepHeartBeatResult
                        {
                            Status = SendStatus.ServerError
                        };
                    }

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                    {
                        return new SendKeepHeartBeatResult
                        {
                            Status = SendStatus.ServerNotAvailable
                        };
                    }

                    // Any other reply with a body is treated as final and reported as unexpected;
                    // only an empty body is retried.
                    if (!string.IsNullOrWhiteSpace(responseContent))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                Logger.GetInstance(typeof(DefaultContentPlaytimeUpdaterV2)).Error("Unexpected response: " + responseContent);
                return new SendKeepHeartBeatResult();
            }

            /// <summary>
            /// Playtime POST loop with the same checks as the keep-alive sender except that there
            /// is no separate not-available status, so such a reply with a body ends as Unknown and
            /// one without a body is retried.
            /// </summary>
            private static SendStatus SendPlaytimeToUri(AccountProxy accountProxy, Uri uri, string encryptedData, string sessionToken)
            {
                if (string.IsNullOrWhiteSpace(encryptedData) || string.IsNullOrWhiteSpace(sessionToken))
                {
                    return SendStatus.InvalidData;
                }

                var connectionRetryCount = GetPlaytimeConnectionRetryCount();
                var connectionRetryIntervalInSec = GetPlaytimeConnectionRetryIntervalInSec();
                string responseContent = string.Empty;
                for (var retry = connectionRetryCount; retry >= 0; retry--)
                {
                    var tokenValid = accountProxy.TokenVerifyManually();
                    if (!tokenValid)
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        return SendStatus.InvalidUri;
                    }

                    var serviceResponse = serviceRequest
                        .SetVerb("POST")
                        .SetBody(GetRequestBody(encryptedData))
                        .SetContentType("application/json")
                        .SetCustomHeader("X-BRARIBEX-OP-Token", sessionToken)
                        .Process();

                    responseContent = serviceResponse.Content;
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        // Only the status matters on success; the reply body is not read.
                        return SendStatus.Ok;
                    }

                    if (serviceResponse.HttpStatus == HttpStatusCode.BadRequest)
                    {
                        var code = JsonFactory.GetInstance().GetJsonObject(responseContent)?.ParseInt("code") ?? 0;
                        var message = JsonFactory.GetInstance().GetJsonObject(responseContent)?.ParseString("message");
                        if (code == 400 || "Invalid Request".Equals(message))
                        {
                            return SendStatus.InvalidRequest;
                        }
                    }

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return SendStatus.ServerError;
                    }

                    if (!string.IsNullOrWhiteSpace(responseContent))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                Logger.GetInstance(typeof(DefaultContentPlaytimeUpdaterV2)).Error("Unexpected response: " + responseContent);
                return SendStatus.Unknown;
            }
            
            /// <summary>
            /// Async twin of SendPlaytimeToUri: token verification and the POST are awaited, and
            /// the waits between attempts still hold the thread.
            /// </summary>
            private static async Task<SendStatus> SendPlaytimeToUriAsync(AccountProxy accountProxy, Uri uri, string encryptedData, string sessionToken)
            {
                if (string.IsNullOrWhiteSpace(encryptedData) || string.IsNullOrWhiteSpace(sessionToken))
                {
                    return SendStatus.InvalidData;
                }

                var connectionRetryCount = GetPlaytimeConnectionRetryCount();
                var connectionRetryIntervalInSec = GetPlaytimeConnectionRetryIntervalInSec();
                string responseContent = string.Empty;
                for (var retry = connectionRetryCount; retry >= 0; retry--)
                {
                    var tokenValid = await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false);
                    if (!tokenValid)
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        return SendStatus.InvalidUri;
                    }

                    var serviceResponse = await serviceRequest
                        .SetVerb("POST")
                        .SetBody(GetRequestBody(encryptedData))
                        .SetContentType("application/json")
                        .SetCustomHeader("X-BRARIBEX-OP-Token", sessionToken)
                        .ProcessAsync()
                        .ConfigureAwait(false);

                    responseContent = serviceResponse.Content;
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        return SendStatus.Ok;
                    }

                    if (serviceResponse.HttpStatus == HttpStatusCode.BadRequest)
                    {
                        var code = JsonFactory.GetInstance().GetJsonObject(responseContent)?.ParseInt("code") ?? 0;
                        var message = JsonFactory.GetInstance().GetJsonObject(responseContent)?.ParseString("message");
                        if (code == 400 || "Invalid Request".Equals(message))
                        {
                            return SendStatus.InvalidRequest;
                        }
                    }

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return SendStatus.ServerError;
                    }

                    if (!string.IsNullOrWhiteSpace(responseContent))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                Logger.GetInstance(typeof(DefaultContentPlaytimeUpdaterV2)).Error("Unexpected response in async: " + responseContent);
                return SendStatus.Unknown;
            }
            
            /// <summary>
            /// Stop-heartbeat POST loop; it checks replies in the same order as the keep-alive
            /// sender, including ServerNotAvailable, but returns only a status.
            /// </summary>
            private static SendStatus SendStopHeartBeatToUri(AccountProxy accountProxy, Uri uri, string encryptedData, string sessionToken)
            {
                if (string.IsNullOrWhiteSpace(encryptedData) || string.IsNullOrWhiteSpace(sessionToken))
                {
                    return SendStatus.InvalidData;
                }

                var connectionRetryCount = GetPlaytimeConnectionRetryCount();
                var connectionRetryIntervalInSec = GetPlaytimeConnectionRetryIntervalInSec();
                string responseContent = string.Empty;
                for (var retry = connectionRetryCount; retry >= 0; retry--)
                {
                    var tokenValid = accountProxy.TokenVerifyManually();
                    if (!tokenValid)
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        return SendStatus.InvalidUri;
                    }

                    var serviceResponse = serviceRequest
                        .SetVerb("POST")
                        .SetBody(GetRequestBody(encryptedData))
                        .SetContentType("application/json")
                        .SetCustomHeader("X-BRARIBEX-OP-Token", sessionToken)
                        .Process();

                    responseContent = serviceResponse.Content;
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        return SendStatus.Ok;
                    }

                    if (serviceResponse.HttpStatus == HttpStatusCode.BadRequest)
                    {
                        var code = JsonFactory.GetInstance().GetJsonObject(responseContent)?.ParseInt("code") ?? 0;
                        var message = JsonFactory.GetInstance().GetJsonObject(responseContent)?.ParseString("message");
                        if (code == 400 || "Invalid Request".Equals(message))
                        {
                            return SendStatus.InvalidRequest;
                        }
                    }

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return SendStatus.ServerError;
                    }

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                    {
                        return SendStatus.ServerNotAvailable;
                    }

                    if (!string.IsNullOrWhiteSpace(responseContent))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                Logger.GetInstance(typeof(DefaultContentPlaytimeUpdaterV2)).Error("Unexpected response: " + responseContent);
                // Unknown is returned after the attempts run out or after an unrecognised reply
                // with a body ended the loop.
                return SendStatus.Unknown;
            }
        }
    }
}
