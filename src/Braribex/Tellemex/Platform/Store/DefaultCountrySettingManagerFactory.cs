/*
 * Provides a country-settings manager that reads per-account settings JSON from a local
 * preferences store and from HTTP endpoints, whose URIs come from configuration with feature
 * defaults. The factory builds a manager and binds it to an Account object or to an id and token
 * pair, held in one AccountProxy that later requests read. A settings read returns the cached copy
 * when one exists and starts a background refresh once it is stale. With no cache, it fetches,
 * saves and returns in the same call. Each operation has a blocking and an async version with the
 * same steps and retry loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Crypto;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;
using Braribex.Vita.Core.Preference;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Preference;
using Braribex.Tellemex.Platform.Util;
using Convert = Braribex.Vita.Core.Util.Convert;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Factory that hands out DefaultCountrySettingManager instances; the base class keeps the id,
    /// token and Account passed to these constructors, and they are read back in
    /// OnGetCountrySettingManager.
    /// </summary>
    internal class DefaultCountrySettingManagerFactory : CountrySettingManagerFactory
    {
        public DefaultCountrySettingManagerFactory(string accountId, string accountToken) : base(accountId, accountToken)
        {
        }

        public DefaultCountrySettingManagerFactory(Account accountIdentity) : base(accountIdentity)
        {
        }

        /// <summary>
        /// A new manager, with its own AccountProxy, is built on every call, so managers from one
        /// factory share no account state; only the preferences store behind Label is common to
        /// them.
        /// </summary>
        protected override CountrySettingManager OnGetCountrySettingManager()
        {
            var defaultCountrySettingManager = new DefaultCountrySettingManager();
            // An Account object takes precedence; the id and token pair is used only when no
            // Account was given, and in that case it is set as the proxy's fallback id and token.
            if (AccountIdentity != null)
            {
                return defaultCountrySettingManager.SetAccount(AccountIdentity);
            }

            return defaultCountrySettingManager.SetAccount(AccountId, AccountToken);
        }

        /// <summary>
        /// Manager that serves one account. The settings are cached per account in the preferences
        /// store named by Label, and the network lookups are retried by a loop that reads its count
        /// and pause from configuration on each call.
        /// </summary>
        public class DefaultCountrySettingManager : CountrySettingManager
        {
            /// <summary>
            /// The stored JSON and its save time sit under two keys that share a prefix derived
            /// from the account id, so one store can hold settings for several accounts side by
            /// side.
            /// </summary>
            private const string KeySuffixData = "_data";
            private const string KeySuffixTimestampInMilli = "_tms";
            /// <summary>
            /// Name of the preferences store that both the read path and the save path load;
            /// changing it orphans every cached entry already saved.
            /// </summary>
            private const string Label = "country_settings2";

            /// <summary>
            /// Two-letter code to display name table, filled once by the static constructor; it is
            /// read without locking and nothing writes to it after type initialisation.
            /// </summary>
            private static readonly Dictionary<string, string> KnownCountryCodeWithCountryName;

            /// <summary>
            /// Readonly, so the reference never changes, but SetAccount calls change what the proxy
            /// holds; every request, including background refreshes, reads the account id from it
            /// at the time it runs.
            /// </summary>
            private readonly AccountProxy _accountProxy;

            /// <summary>
            /// Fetches a JSON object from the name-list URI and returns the string stored under the
            /// given code, or null when the code is blank, no request can be made, or no usable
            /// content arrives after every attempt.
            /// </summary>
            private static async Task<string> GetCountryNameFromUriAsync(Uri uri, string countryCode)
            {
                if (string.IsNullOrWhiteSpace(countryCode))
                {
                    return null;
                }

                var content = string.Empty;

                // Both values are read fresh from configuration on each call, so a config change
                // affects the next lookup without a restart.
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();
                // The counter runs from the retry count down to zero inclusive, giving count plus
                // one attempts: with a count of 3, i takes 3, 2, 1 and 0, four requests in all.
                // Errors are logged only when i reaches 0, so earlier failures stay silent.
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    // A fresh request object is built on every attempt because an HttpWebRequest
                    // can only be sent once; a null from the factory ends the lookup at once.
                    var webRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                    if (webRequest == null)
                    {
                        //Unsupport WebRequest, no need to retry.
                        return null;
                    }

                    try
                    {
                        // The response is awaited without a captured context, and for an HTTP
                        // error status the call throws WebException instead of returning, which
                        // routes 4xx and 5xx answers into the catch blocks below.
                        using (var webResponse = await webRequest.GetResponseAsync().ConfigureAwait(false))
                        {
                            // The continue statements here and below move straight to the next
                            // attempt and skip the pause at the end of the loop body, while the
                            // using blocks still dispose what was opened.
                            if (webResponse == null)
                            {
                                continue;
                            }

                            using (var responseStream = webResponse.GetResponseStream())
                            {
                                if (responseStream == null)
                                {
                                    continue;
                                }

                                using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
                                {
                                    // Only a successful read sets content; an exception leaves it
                                    // empty, which is what keeps the loop going.
                                    content = await streamReader.ReadToEndAsync().ConfigureAwait(false);
                                }
                            }
                        }
                    }
                    catch (WebException e)
                    {
                        // A protocol error carries the server's response, and the using block
                        // disposes that response whether or not it is a 404.
                        if (e.Status == WebExceptionStatus.ProtocolError)
                        {
                            using (var httpWebResponse = e.Response as HttpWebResponse)
                            {
                                // A 404 stops the loop at once with no further attempts and no
                                // pause; content stays empty and is passed to the JSON parser
                                // below.
                                if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.NotFound)
                                {
                                    Logger
                                        .GetInstance(typeof(DefaultCountrySettingManager))
                                        .Warn("Country settings are not set in async with uri: " + webRequest.RequestUri, nameof(GetCountryNameFromUriAsync));
                                    break;
                                }

                                // Other HTTP error statuses fall through and are retried; only the
                                // final attempt writes the error log.
                                if (i <= 0)
                                {
                                    Logger
                                        .GetInstance(typeof(DefaultCountrySettingManager))
                                        .Error("Cannot get successful response in async with uri: " + webRequest.RequestUri + ". " + e.Message, nameof(GetCountryNameFromUriAsync));
                                }
                            }
                        }

                        // A name-resolution failure is also retried and logged only on the last
                        // attempt; any other WebException status is retried without a log line.
                        if (e.Status == WebExceptionStatus.NameResolutionFailure && i <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultCountrySettingManager)).Error("Cannot find host in async with uri: " + webRequest.RequestUri + ". " + e.Message, nameof(GetCountryNameFromUriAsync));
                        }
                    }
                    catch (Exception e)
                    {
                        // Any non-web exception, such as an IO failure while reading the stream,
                        // is handled the same way: retried, and logged with its full text only on
                        // the last attempt.
                        if (i <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultCountrySettingManager)).Error(e.ToString(), nameof(GetCountryNameFromUriAsync));
                        }
                    }

                    // Whitespace-only content counts as a failed attempt, so a blank body is
                    // retried like an error.
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }

                    // SpinUntil with a condition that never becomes true waits for the full
                    // timeout, blocking the current thread even inside this async method; an
                    // interval of 0 means no pause, and a failed final attempt still waits once
                    // before the loop ends.
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                // The whole response is one JSON object keyed by country code; the result is the
                // value under the requested code, and the null-conditional makes the result null
                // when content does not parse to an object.
                return JsonFactory.GetInstance().GetJsonObject(content)?.ParseString(countryCode);
            }

            /// <summary>
            /// Same retry loop as the name lookup, with the same 404 early stop and last-attempt
            /// logging, but it returns the whole parsed object, which becomes the cached settings
            /// for the account.
            /// </summary>
            private static async Task<JsonObject> GetCountrySettingsDataFromUriAsync(Uri uri)
            {
                var content = string.Empty;

                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    var webRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                    if (webRequest == null)
                    {
                        //Unsupport WebRequest, no need to retry.
                        return null;
                    }

                    try
                    {
                        using (var webResponse = await webRequest.GetResponseAsync().ConfigureAwait(false))
                        {
                            if (webResponse == null)
                            {
                                continue;
                            }

                            using (var responseStream = webResponse.GetResponseStream())
                            {
                                if (responseStream == null)
                                {
                                    continue;
                                }

                                using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
                                {
                                    content = await streamReader.ReadToEndAsync().ConfigureAwait(false);
                                }
                            }
                        }
                    }
                    catch (WebException e)
                    {
                        if (e.Status == WebExceptionStatus.ProtocolError)
                        {
                            using (var httpWebResponse = e.Response as HttpWebResponse)
                            {
                                if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.NotFound)
                                {
                                    Logger
                                        .GetInstance(typeof(DefaultCountrySettingManager))
                                        .Warn("Country settings are not set in async with uri: " + webRequest.RequestUri, nameof(GetCountrySettingsDataFromUriAsync));
                                    break;
                                }

                                if (i <= 0)
                                {
                                    Logger
                                        .GetInstance(typeof(DefaultCountrySettingManager))
                                        .Error("Cannot get successful response in async with uri: " + webRequest.RequestUri + ". " + e.Message, nameof(GetCountrySettingsDataFromUriAsync));
                                }
                            }
                        }

                        if (e.Status == WebExceptionStatus.NameResolutionFailure && i <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultCountrySettingManager)).Error("Cannot find host in async with uri: " + webRequest.RequestUri + ". " + e.Message, nameof(GetCountrySettingsDataFromUriAsync));
                        }
                    }
                    catch (Exception e)
                    {
                        if (i <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultCountrySettingManager)).Error(e.ToString(), nameof(GetCountrySettingsDataFromUriAsync));
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                // Content is empty after a 404 or after every attempt failed, so the result here
                // depends on how GetJsonObject treats empty input; callers check it for null
                // before use.
                return JsonFactory.GetInstance().GetJsonObject(content);
            }

            /// <summary>
            /// Loads the preferences store asynchronously, then reuses the shared parsing step so
            /// both the blocking and async reads produce the same (timestamp, data) pair.
            /// </summary>
            private static async Task<KeyValuePair<long, JsonObject>> GetCountrySettingsPairFromPreferencesAsync(AccountProxy account)
            {
                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
                return DoGetCountrySettingsPairFromPreferences(preferences, account);
            }

            /// <summary>
            /// Fetches the object holding the supported country codes. Unlike the settings fetch,
            /// every exception goes to one catch block, so a 404 is retried like any other failure
            /// instead of ending the loop early.
            /// </summary>
            private static async Task<JsonObject> GetSupportedCountryListDataFromUriAsync(Uri serverUri)
            {
                // A null URI returns null before any request, which the caller turns into an empty
                // list.
                if (serverUri == null)
                {
                    return null;
                }

                var content = string.Empty;

                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    var webRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(serverUri);
                    if (webRequest == null)
                    {
                        //Unsupport WebRequest, no need to retry.
                        return null;
                    }

                    try
                    {
                        using (var webResponse = await webRequest.GetResponseAsync().ConfigureAwait(false))
                        {
                            if (webResponse == null)
                            {
                                continue;
                            }

                            using (var responseStream = webResponse.GetResponseStream())
                            {
                                if (responseStream == null)
                                {
                                    continue;
                                }

                                using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
                                {
                                    content = await streamReader.ReadToEndAsync().ConfigureAwait(false);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        if (i <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultCountrySettingManager)).Error(e.ToString(), nameof(GetSupportedCountryListDataFromUriAsync));
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                return JsonFactory.GetInstance().GetJsonObject(content);
            }

            /// <summary>
            /// Returns settings from the cache when present, fetching from the lookup URI only when
            /// no usable cached entry exists.
            /// </summary>
            protected override async Task<CountrySettings> OnGetCountrySettingsAsync()
            {
                var lastCountrySettingsDataPair = await GetCountrySettingsPairFromPreferencesAsync(_accountProxy).ConfigureAwait(false);
                var lastCountrySettingsDataSaveDateInMilli = lastCountrySettingsDataPair.Key;
                var lastCountrySettingsData = lastCountrySettingsDataPair.Value;
                // A save time of 0 or below, or missing data, counts as no cache; the shared
                // parser returns (0, null) for a blank account id or unreadable data and clamps a
                // negative time to 0, so all of those cases land here.
                if (lastCountrySettingsDataSaveDateInMilli <= 0 || lastCountrySettingsData == null)
                {
                    //NoData
                    var countrySettingData = await GetCountrySettingsDataFromUriAsync(GetServerUri()).ConfigureAwait(false);
                    // The fetched data is saved before the null check below, so a failed fetch is
                    // never cached; the save returns false for null data or a blank account id,
                    // which is logged as an error but does not stop the method.
                    if (!await SetCountrySettingsToPreferencesAsync(_accountProxy, countrySettingData).ConfigureAwait(false))
                    {
                        Logger
                            .GetInstance(typeof(DefaultCountrySettingManager))
                            .Error("Can not save country settings in async", nameof(OnGetCountrySettingsAsync));
                    }

                    // When the fetch failed, the caller still gets a CountrySettings over an empty
                    // JSON object instead of null.
                    if (countrySettingData == null)
                    {
                        countrySettingData = JsonFactory.GetInstance().CreateJsonObject();
                    }

                    return new CountrySettings(countrySettingData);
                }

                var currentTimestampInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);
                // The cache is stale when its save time plus the validity window is before now, or
                // when now is before the save time because the clock moved back. With a save time
                // of 1,000,000, a window of 3,600,000 and now at 4,700,000, the sum 4,600,000 is
                // below now, so a refresh starts.
                if (lastCountrySettingsDataSaveDateInMilli + GetValidTimeInMilli() < currentTimestampInMilli ||
                    currentTimestampInMilli < lastCountrySettingsDataSaveDateInMilli)
                {
                    // The refresh runs in the background, and the method returns the cached copy
                    // read above. The fresh data is only seen by the next call, which reads it back
                    // from preferences.
                    Task.Run(async () =>
                    {
                        // This copies only the reference; SetAccount mutates the same proxy, so
                        // the refresh saves under whatever account id the proxy reports when the
                        // save runs.
                        var accountProxy = _accountProxy;
                        var data = await GetCountrySettingsDataFromUriAsync(GetServerUri()).ConfigureAwait(false);
                        if (!await SetCountrySettingsToPreferencesAsync(accountProxy, data).ConfigureAwait(false))
                        {
                            Logger
                                .GetInstance(typeof(DefaultCountrySettingManager))
                                .Error("Can not update cached country settings in async", nameof(OnGetCountrySettingsAsync));
                        }
                    });
                }

                // Returned whether or not a refresh was started; a fresh entry and a stale one
                // both reach this line.
                return new CountrySettings(lastCountrySettingsData);
            }

            /// <summary>
            /// Builds the supported-country list: fetch the code array, then give each code a
            /// display name, skipping codes that are blank or have no name.
            /// </summary>
            protected override async Task<List<CountryInfo>> OnGetSupportedCountryListAsync()
            {
                var result = new List<CountryInfo>();

                var supportedCountryListData = await GetSupportedCountryListDataFromUriAsync(GetSupportedListServerUri()).ConfigureAwait(false);
                // A failed fetch yields an empty list, not null, so callers can iterate the result
                // without a check.
                if (supportedCountryListData == null)
                {
                    return result;
                }

                // The codes are read from the array under the key "cl"; each element is read as a
                // string by index.
                var jsonArray = supportedCountryListData.ParseJsonArray("cl");
                var jsonArraySize = jsonArray.Size();
                for (var i = 0; i < jsonArraySize; i++)
                {
                    var countryCode = jsonArray.ParseString(i);
                    if (string.IsNullOrWhiteSpace(countryCode))
                    {
                        continue;
                    }

                    // The built-in table is checked first, so only codes missing from it cost a
                    // network lookup.
                    var countryName = GetCountryNameFromKnownList(countryCode);
                    if (string.IsNullOrWhiteSpace(countryName))
                    {
                        // Each unknown code triggers its own fetch of the whole name list with the
                        // full retry loop, so several unknown codes can add several rounds of
                        // retries and pauses to one call.
                        countryName = await GetCountryNameFromUriAsync(GetCountryNameListServerUri(), countryCode).ConfigureAwait(false);
                    }

                    // A code that neither source can name is logged and dropped, so the list can
                    // be shorter than the array from the server.
                    if (string.IsNullOrWhiteSpace(countryName))
                    {
                        Logger
                            .GetInstance(typeof(DefaultCountrySettingManager))
                            .Error("Can not find country name in async with country code: " + countryCode, nameof(OnGetSupportedCountryListAsync));
                        continue;
                    }

                    result.Add(new CountryInfo
                    {
                        CountryCodeAlpha2 = countryCode,
                        CountryName = countryName
                    });
                }

                return result;
            }

            /// <summary>
            /// Registers the given code for the bound account by POSTing to the configured register
            /// URI.
            /// </summary>
            protected override Task<RegisterStatus> OnRegisterAsync(string countryCode)
            {
                return RegisterCountryToUriAsync(_accountProxy, GetRegisterServerUri(), countryCode);
            }

            /// <summary>
            /// Maps the server's answer to a RegisterStatus. The outcomes are InvalidCountry for a
            /// blank code or a "not found" error, InvalidUri when no request can be built, Ok,
            /// ServerError, or Unknown after every attempt ends without a decisive answer.
            /// </summary>
            private static async Task<RegisterStatus> RegisterCountryToUriAsync(AccountProxy accountProxy, Uri uri, string countryCode)
            {
                if (string.IsNullOrWhiteSpace(countryCode))
                {
                    return RegisterStatus.InvalidCountry;
                }

                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;
                // Same count-plus-one attempts as the fetch loops; a count of 2 allows three
                // passes, and a pass that only refreshes the token uses one of them.
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    // The token is checked on every pass; when the check fails, a refresh is
                    // requested, the loop pauses for one interval and moves on without sending,
                    // hoping the next pass finds a valid token.
                    if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    // A null service request means the URI cannot be served, which is returned at
                    // once as InvalidUri without further attempts.
                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        return RegisterStatus.InvalidUri;
                    }

                    // The body is rebuilt on each pass, reading the account id from the proxy at
                    // that moment.
                    var serviceResponse = await serviceRequest
                        .SetVerb("POST")
                        .SetBody(GetRequestBody(accountProxy.GetId(), countryCode))
                        .SetContentType("application/json")
                        .ProcessAsync().ConfigureAwait(false);
                    // The latest response body is kept outside the loop so the final log line can
                    // show what the server last said.
                    content = serviceResponse.Content;

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        return RegisterStatus.Ok;
                    }

                    // A 400 answer is parsed as JSON; only a "name" value of exactly "not found"
                    // maps to InvalidCountry, and any other 400 falls through to the retry.
                    if (serviceResponse.HttpStatus == HttpStatusCode.BadRequest)
                    {
                        var name = JsonFactory.GetInstance().GetJsonObject(content)?.ParseString("name");
                        if ("not found".Equals(name))
                        {
                            return RegisterStatus.InvalidCountry;
                        }
                    }

                    // A server error ends the loop at once and is not retried.
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return RegisterStatus.ServerError;
                    }

                    // Any other status, such as a non-matching 400 or an unauthorised answer, is
                    // retried after the pause.
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                // Reached only when every pass either failed the token check or got an answer none
                // of the checks above matched.
                Logger
                    .GetInstance(typeof(DefaultCountrySettingManager))
                    .Error("Unexpected response in async: " + content, nameof(RegisterCountryToUriAsync));

                return RegisterStatus.Unknown;
            }

            /// <summary>
            /// Saves the settings for the proxy's account and reports whether the commit succeeded.
            /// </summary>
            private static async Task<bool> SetCountrySettingsToPreferencesAsync(AccountProxy account, JsonObject data)
            {
                var accountId = account?.GetId();
                // Both a blank account id and null data return false without touching the store,
                // which is how failed fetches stay out of the cache.
                if (string.IsNullOrWhiteSpace(accountId) || data == null)
                {
                    return false;
                }

                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
                // The save time and the data are put in one batch and committed together, so the
                // read path sees both keys. The time is the current UTC time in milliseconds, and
                // the data is the JSON text run through EncryptToHex, which the read side undoes
                // with DecryptFromHex.
                return await preferences
                    .Put(GetTimestampInMilliKey(accountId), Convert.ToTimestampInMilli(DateTime.UtcNow))
                    .Put(GetDataKey(accountId), data.ToString().EncryptToHex())
                    .CommitAsync().ConfigureAwait(false);
            }

            /// <summary>
            /// Runs once before the type is first used; the dictionary must exist before the filler
            /// runs, because the filler only adds to it.
            /// </summary>
            static DefaultCountrySettingManager()
            {
                KnownCountryCodeWithCountryName = new Dictionary<string, string>();

                InitKnownCountryCodeWithCountryName();
            }

            /// <summary>
            /// Each manager gets its own proxy; until one of the OnSetAccount overloads runs, the
            /// proxy has no account set here.
            /// </summary>
            public DefaultCountrySettingManager()
            {
                _accountProxy = new AccountProxy();
            }

            /// <summary>
            /// Shared by the blocking and async reads: yields (save time, data) for the account, or
            /// the default pair (0, null) when nothing usable is stored.
            /// </summary>
            private static KeyValuePair<long, JsonObject> DoGetCountrySettingsPairFromPreferences(Preferences preferences, AccountProxy account)
            {
                var accountId = account?.GetId();
                // Without an account id there is no key to read, so this returns the default pair,
                // which callers treat as no cache.
                if (string.IsNullOrWhiteSpace(accountId))
                {
                    return default(KeyValuePair<long, JsonObject>);
                }

                var jsonFactory = JsonFactory.GetInstance();

                // The stored hex text is decrypted and parsed in one expression; a missing key
                // gives a null string, and the null-conditional passes null on to the parser.
                var countrySettingsData = jsonFactory.GetJsonObject(preferences.ParseString(GetDataKey(accountId))?.DecryptFromHex());
                if (countrySettingsData == null)
                {
                    return default(KeyValuePair<long, JsonObject>);
                }

                // The time is read only after the data parses. A negative value is clamped to 0;
                // callers then see no cache and fetch anew, exactly as for a missing entry.
                var timestampInMilli = preferences.ParseLong(GetTimestampInMilliKey(accountId));
                if (timestampInMilli < 0)
                {
                    timestampInMilli = 0;
                }

                return new KeyValuePair<long, JsonObject>(timestampInMilli, countrySettingsData);
            }

            /// <summary>
            /// Returns the attempt count beyond the first. A configured value is kept only within 0
            /// to ten times the feature default; if the default were 3, a config of 30 is used,
            /// while 31 or -1 falls back to 3.
            /// </summary>
            private static int GetConnectionRetryCount()
            {
                var connectionRetryCount = FeatureFactory.Internal.StoreCountrySettingsConnectionRetryCount;
                var countInConfig = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreCountrySettingsConnectionRetryCount", connectionRetryCount);
                if (countInConfig < 0 || countInConfig > connectionRetryCount * 10)
                {
                    countInConfig = connectionRetryCount;
                }

                return countInConfig;
            }

            /// <summary>
            /// Pause between attempts in seconds, bounded the same way but with a factor of 1000:
            /// with a default of 2, any value from 0 to 2000 is kept and anything else becomes 2.
            /// </summary>
            private static int GetConnectionRetryIntervalInSec()
            {
                var connectionRetryIntervalInSec = FeatureFactory.Internal.StoreCountrySettingsConnectionRetryIntervalInSec;
                var intervalInSecInConfig = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreCountrySettingsConnectionRetryIntervalInSec", connectionRetryIntervalInSec);
                if (intervalInSecInConfig < 0 || intervalInSecInConfig > connectionRetryIntervalInSec * 1000)
                {
                    intervalInSecInConfig = connectionRetryIntervalInSec;
                }

                return intervalInSecInConfig;
            }

            /// <summary>
            /// Looks the code up in the built-in table; the dictionary uses the default string
            /// comparer, so lookups are case-sensitive and a lower-case "us" finds nothing.
            /// </summary>
            private static string GetCountryNameFromKnownList(string countryCode)
            {
                if (string.IsNullOrWhiteSpace(countryCode))
                {
                    return null;
                }

                string countryName;
                return KnownCountryCodeWithCountryName.TryGetValue(countryCode, out countryName) ? countryName : null;
            }

            /// <summary>
            /// Blocking counterpart of the async name lookup, with the same attempts, 404 early
            /// stop, last-attempt logging and pause rules.
            /// </summary>
            private static string GetCountryNameFromUri(Uri uri, string countryCode)
            {
                if (string.IsNullOrWhiteSpace(countryCode))
                {
                    return null;
                }

                var content = string.Empty;

                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    var webRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                    if (webRequest == null)
                    {
                        //Unsupport WebRequest, no need to retry.
                        return null;
                    }

                    try
                    {
                        // The blocking GetResponse throws WebException for HTTP error statuses, so
                        // those reach the catch blocks just as in the async version.
                        using (var webResponse = webRequest.GetResponse())
                        {
                            using (var responseStream = webResponse.GetResponseStream())
                            {
                                if (responseStream == null)
                                {
                                    continue;
                                }

                                using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
                                {
                                    content = streamReader.ReadToEnd();
                                }
                            }
                        }
                    }
                    catch (WebException e)
                    {
                        if (e.Status == WebExceptionStatus.ProtocolError)
                        {
                            using (var httpWebResponse = e.Response as HttpWebResponse)
                            {
                                if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.NotFound)
                                {
                                    Logger
                                        .GetInstance(typeof(DefaultCountrySettingManager))
                                        .Warn("Country settings are not set with uri: " + webRequest.RequestUri, nameof(GetCountryNameFromUri));
                                    break;
                                }

                                if (i <= 0)
                                {
                                    Logger
                                        .GetInstance(typeof(DefaultCountrySettingManager))
                                        .Error("Cannot get successful response with uri: " + webRequest.RequestUri + ". " + e.Message, nameof(GetCountryNameFromUri));
                                }
                            }
                        }

                        if (e.Status == WebExceptionStatus.NameResolutionFailure && i <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultCountrySettingManager)).Error("Cannot find host with uri: " + webRequest.RequestUri + ". " + e.Message, nameof(GetCountryNameFromUri));
                        }
                    }
                    catch (Exception e)
                    {
                        if (i <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultCountrySettingManager)).Error(e.ToString(), nameof(GetCountryNameFromUri));
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                return JsonFactory.GetInstance().GetJsonObject(content)?.ParseString(countryCode);
            }

            /// <summary>
            /// The configured value overrides the feature default; new Uri throws
            /// UriFormatException when the string is not a valid absolute URI, and that happens
            /// outside any retry loop.
            /// </summary>
            private static Uri GetCountryNameListServerUri()
            {
                return new Uri(Config.GetInstance().Get("BraribexTellemexPlatformStoreCountrySettingsCountryNameListUri", FeatureFactory.Internal.StoreCountrySettingsCountryNameListUri));
            }

            /// <summary>
            /// Blocking fetch of the settings object, used by the blocking read and by its
            /// background refresh.
            /// </summary>
            private static JsonObject GetCountrySettingsDataFromUri(Uri uri)
            {
                var content = string.Empty;

                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    var webRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                    if (webRequest == null)
                    {
                        //Unsupport WebRequest, no need to retry.
                        return null;
                    }

                    try
                    {
                        using (var webResponse = webRequest.GetResponse())
                        {
                            using (var responseStream = webResponse.GetResponseStream())
                            {
                                if (responseStream == null)
                                {
                                    continue;
                                }

                                using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
                                {
                                    content = streamReader.ReadToEnd();
                                }
                            }
                        }
                    }
                    catch (WebException e)
                    {
                        if (e.Status == WebExceptionStatus.ProtocolError)
                        {
                            using (var httpWebResponse = e.Response as HttpWebResponse)
                            {
                                if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.NotFound)
                                {
                                    Logger
                                        .GetInstance(typeof(DefaultCountrySettingManager))
                                        .Warn("Country settings are not set with uri: " + webRequest.RequestUri, nameof(GetCountrySettingsDataFromUri));
                                    break;
                                }

                                if (i <= 0)
                                {
                                    Logger
                                        .GetInstance(typeof(DefaultCountrySettingManager))
                                        .Error("Cannot get successful response with uri: " + webRequest.RequestUri + ". " + e.Message, nameof(GetCountrySettingsDataFromUri));
                                }
                            }
                        }

                        if (e.Status == WebExceptionStatus.NameResolutionFailure && i <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultCountrySettingManager)).Error("Cannot find host with uri: " + webRequest.RequestUri + ". " + e.Message, nameof(GetCountrySettingsDataFromUri));
                        }
                    }
                    catch (Exception e)
                    {
                        if (i <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultCountrySettingManager)).Error(e.ToString(), nameof(GetCountrySettingsDataFromUri));
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                return JsonFactory.GetInstance().GetJsonObject(content);
            }

            /// <summary>
            /// Loads the preferences store synchronously, then parses it with the same step as the
            /// async read.
            /// </summary>
            private static KeyValuePair<long, JsonObject> GetCountrySettingsPairFromPreferences(AccountProxy account)
            {
                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
                return DoGetCountrySettingsPairFromPreferences(preferences, account);
            }

            /// <summary>
            /// The key is the Sha1 helper's hex output for the account id plus the data suffix; a
            /// null id is hashed as an empty string, though both callers reject blank ids before
            /// getting here.
            /// </summary>
            private static string GetDataKey(string accountId)
            {
                return Sha1.GetInstance().GenerateInHex(accountId ?? "") + KeySuffixData;
            }

            /// <summary>
            /// The template is filled with string.Format, the account id as argument {0}; a null
            /// account or id formats as an empty string, and an invalid result makes new Uri throw.
            /// </summary>
            private static Uri GetLookupServerUriWith(AccountProxy account)
            {
                return new Uri(string.Format(Config.GetInstance().Get("BraribexTellemexPlatformStoreCountrySettingsLookupUriTemplate", FeatureFactory.Internal.StoreCountrySettingsLookupUriTemplate), account?.GetId()));
            }

            /// <summary>
            /// Read from configuration on each call, with the feature value as default.
            /// </summary>
            private static Uri GetRegisterServerUri()
            {
                return new Uri(Config.GetInstance().Get("BraribexTellemexPlatformStoreCountrySettingsRegisterUri", FeatureFactory.Internal.StoreCountrySettingsRegisterUri));
            }

            private static string GetRequestBody(string accountId, string countryCode)
            {
                // The body is a JSON object with the account id under "X-BRARIBEX-Account-Id" and the
                // code under "country".
                return JsonFactory.GetInstance().CreateJsonObject().Put("X-BRARIBEX-Account-Id", accountId).Put("country", countryCode).ToString();
            }

            /// <summary>
            /// Blocking counterpart of the supported-list fetch: every exception is retried, with
            /// no early stop on 404.
            /// </summary>
            private static JsonObject GetSupportedCountryListDataFromUri(Uri serverUri)
            {
                if (serverUri == null)
                {
                    return null;
                }

                var content = string.Empty;

                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    var webRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(serverUri);
                    if (webRequest == null)
                    {
                        //Unsupport WebRequest, no need to retry.
                        return null;
                    }

                    try
                    {
                        using (var webResponse = webRequest.GetResponse())
                        {
                            using (var responseStream = webResponse.GetResponseStream())
                            {
                                if (responseStream == null)
                                {
                                    continue;
                                }

                                using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
                                {
                                    content = streamReader.ReadToEnd();
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        if (i <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultCountrySettingManager)).Error(e.ToString(), nameof(GetSupportedCountryListDataFromUri));
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                return JsonFactory.GetInstance().GetJsonObject(content);
            }

            /// <summary>
            /// Read from configuration on each call, with the feature value as default.
            /// </summary>
            private static Uri GetSupportedListServerUri()
            {
                return new Uri(Config.GetInstance().Get("BraribexTellemexPlatformStoreCountrySettingsSupportedListUri", FeatureFactory.Internal.StoreCountrySettingsSupportedListUri));
            }

            /// <summary>
            /// Same prefix as the data key, so an account's save time and data always sit under
            /// matching keys.
            /// </summary>
            private static string GetTimestampInMilliKey(string accountId)
            {
                return Sha1.GetInstance().GenerateInHex(accountId ?? "") + KeySuffixTimestampInMilli;
            }

            /// <summary>
            /// The validity window in milliseconds comes straight from configuration with no range
            /// check, unlike the retry settings; a 0 makes any entry saved earlier than the current
            /// millisecond stale.
            /// </summary>
            private static int GetValidTimeInMilli()
            {
                return Config.GetInstance().GetInt("BraribexTellemexPlatformStoreCountrySettingsValidTimeInMilli", FeatureFactory.Internal.StoreCountrySettingsValidTimeInMilli);
            }

            /// <summary>
            /// Fills the code to name table. Dictionary.Add throws on a duplicate key, and inside
            /// the static constructor that would make the whole type fail to initialise, so each
            /// code must appear once.
            /// </summary>
            private static void InitKnownCountryCodeWithCountryName()
            {
                KnownCountryCodeWithCountryName.Add("AD", "Andorra");
                KnownCountryCodeWithCountryName.Add("AE", "UAE");
                KnownCountryCodeWithCountryName.Add("AF", "Afghanistan");
                KnownCountryCodeWithCountryName.Add("AG", "Antigua & Barbuda");
                KnownCountryCodeWithCountryName.Add("AI", "Anguilla");
                KnownCountryCodeWithCountryName.Add("AL", "Albania");
                KnownCountryCodeWithCountryName.Add("AM", "Armenia");
                KnownCountryCodeWithCountryName.Add("AO", "Angola");
                KnownCountryCodeWithCountryName.Add("AQ", "Antarctica");
                KnownCountryCodeWithCountryName.Add("AR", "Argentina");
                KnownCountryCodeWithCountryName.Add("AS", "American Samoa");
                KnownCountryCodeWithCountryName.Add("AT", "Österreich");
                KnownCountryCodeWithCountryName.Add("AU", "Australia");
                KnownCountryCodeWithCountryName.Add("AW", "Aruba");
                KnownCountryCodeWithCountryName.Add("AX", "Åland Islands");
                KnownCountryCodeWithCountryName.Add("AZ", "Azerbaijan");
                KnownCountryCodeWithCountryName.Add("BA", "Bosnia & Herzegovina");
                KnownCountryCodeWithCountryName.Add("BB", "Barbados");
                KnownCountryCodeWithCountryName.Add("BD", "Bangladesh");
                KnownCountryCodeWithCountryName.Add("BE", "Belgium");
                KnownCountryCodeWithCountryName.Add("BF", "Burkina Faso");
                KnownCountryCodeWithCountryName.Add("BG", "Bulgaria");
                KnownCountryCodeWithCountryName.Add("BH", "Bahrain");
                KnownCountryCodeWithCountryName.Add("BI", "Burundi");
                KnownCountryCodeWithCountryName.Add("BJ", "Benin");
                KnownCountryCodeWithCountryName.Add("BL", "St. Barthélemy");
                KnownCountryCodeWithCountryName.Add("BM", "Bermuda");
                KnownCountryCodeWithCountryName.Add("BN", "Brunei");
                KnownCountryCodeWithCountryName.Add("BO", "Bolivia");
                KnownCountryCodeWithCountryName.Add("BQ", "Caribbean Netherlands");
                KnownCountryCodeWithCountryName.Add("BR", "Brazil");
                KnownCountryCodeWithCountryName.Add("BS", "Bahamas");
                KnownCountryCodeWithCountryName.Add("BT", "Bhutan");
                KnownCountryCodeWithCountryName.Add("BW", "Botswana");
                KnownCountryCodeWithCountryName.Add("BY", "Belarus");
                KnownCountryCodeWithCountryName.Add("BZ", "Belize");
                KnownCountryCodeWithCountryName.Add("CA", "Canada");
                KnownCountryCodeWithCountryName.Add("CC", "Cocos (Keeling) Islands");
                KnownCountryCodeWithCountryName.Add("CD", "Congo - Kinshasa");
                KnownCountryCodeWithCountryName.Add("CF", "Central African Republic");
                KnownCountryCodeWithCountryName.Add("CG", "Congo - Brazzaville");
                KnownCountryCodeWithCountryName.Add("CH", "Schweiz");
                KnownCountryCodeWithCountryName.Add("CI", "Côte d’Ivoire");
                KnownCountryCodeWithCountryName.Add("CK", "Cook Islands");
                KnownCountryCodeWithCountryName.Add("CL", "Chile");
                KnownCountryCodeWithCountryName.Add("CM", "Cameroon");
                KnownCountryCodeWithCountryName.Add("CN", "中国");
                KnownCountryCodeWithCountryName.Add("CO", "Colombia");
                KnownCountryCodeWithCountryName.Add("CR", "Costa Rica");
                KnownCountryCodeWithCountryName.Add("CU", "Cuba");
                KnownCountryCodeWithCountryName.Add("CV", "Cape Verde");
                KnownCountryCodeWithCountryName.Add("CW", "Curaçao");
                KnownCountryCodeWithCountryName.Add("CX", "Christmas Island");
                KnownCountryCodeWithCountryName.Add("CY", "Cyprus");
                KnownCountryCodeWithCountryName.Add("CZ", "Česká republika");
                KnownCountryCodeWithCountryName.Add("DE", "Deutschland");
                KnownCountryCodeWithCountryName.Add("DJ", "Djibouti");
                KnownCountryCodeWithCountryName.Add("DK", "Danmark");
                KnownCountryCodeWithCountryName.Add("DM", "Dominica");
                KnownCountryCodeWithCountryName.Add("DO", "Dominican Republic");
                KnownCountryCodeWithCountryName.Add("DZ", "Algeria");
                KnownCountryCodeWithCountryName.Add("EC", "Ecuador");
                KnownCountryCodeWithCountryName.Add("EE", "Estonia");
                KnownCountryCodeWithCountryName.Add("EG", "Egypt");
                KnownCountryCodeWithCountryName.Add("EH", "Western Sahara");
                KnownCountryCodeWithCountryName.Add("ER", "Eritrea");
                KnownCountryCodeWithCountryName.Add("ES", "España");
                KnownCountryCodeWithCountryName.Add("ET", "Ethiopia");
                KnownCountryCodeWithCountryName.Add("FI", "Suomi");
                KnownCountryCodeWithCountryName.Add("FJ", "Fiji");
                KnownCountryCodeWithCountryName.Add("FK", "Falkland Islands");
                KnownCountryCodeWithCountryName.Add("FM", "Micronesia");
                KnownCountryCodeWithCountryName.Add("FO", "Faroe Islands");
                KnownCountryCodeWithCountryName.Add("FR", "France");
                KnownCountryCodeWithCountryName.Add("GA", "Gabon");
                KnownCountryCodeWithCountryName.Add("GB", "United Kingdom");
                KnownCountryCodeWithCountryName.Add("GD", "Grenada");
                KnownCountryCodeWithCountryName.Add("GE", "Georgia");
                KnownCountryCodeWithCountryName.Add("GF", "French Guiana");
                KnownCountryCodeWithCountryName.Add("GG", "Guernsey");
                KnownCountryCodeWithCountryName.Add("GH", "Ghana");
                KnownCountryCodeWithCountryName.Add("GI", "Gibraltar");
                KnownCountryCodeWithCountryName.Add("GL", "Greenland");
                KnownCountryCodeWithCountryName.Add("GM", "Gambia");
                KnownCountryCodeWithCountryName.Add("GN", "Guinea");
                KnownCountryCodeWithCountryName.Add("GP", "Guadeloupe");
                KnownCountryCodeWithCountryName.Add("GQ", "Equatorial Guinea");
                KnownCountryCodeWithCountryName.Add("GR", "Greece");
                KnownCountryCodeWithCountryName.Add("GS", "South Georgia & South Sandwich Islands");
                KnownCountryCodeWithCountryName.Add("GT", "Guatemala");
                KnownCountryCodeWithCountryName.Add("GU", "Guam");
                KnownCountryCodeWithCountryName.Add("GW", "Guinea-Bissau");
                KnownCountryCodeWithCountryName.Add("GY", "Guyana");
                KnownCountryCodeWithCountryName.Add("HK", "香港");
                KnownCountryCodeWithCountryName.Add("HN", "Honduras");
                KnownCountryCodeWithCountryName.Add("HR", "Croatia");
                KnownCountryCodeWithCountryName.Add("HT", "Haiti");
                KnownCountryCodeWithCountryName.Add("HU", "Hungary");
                KnownCountryCodeWithCountryName.Add("ID", "Indonesia");
                KnownCountryCodeWithCountryName.Add("IE", "Ireland");
                KnownCountryCodeWithCountryName.Add("IL", "Israel");
                KnownCountryCodeWithCountryName.Add("IM", "Isle of Man");
                KnownCountryCodeWithCountryName.Add("IN", "India");
                KnownCountryCodeWithCountryName.Add("IO", "British Indian Ocean Territory");
                KnownCountryCodeWithCountryName.Add("IQ", "Iraq");
                KnownCountryCodeWithCountryName.Add("IR", "Iran");
                KnownCountryCodeWithCountryName.Add("IS", "Iceland");
                KnownCountryCodeWithCountryName.Add("IT", "Italia");
                KnownCountryCodeWithCountryName.Add("JE", "Jersey");
                KnownCountryCodeWithCountryName.Add("JM", "Jamaica");
                KnownCountryCodeWithCountryName.Add("JO", "Jordan");
                KnownCountryCodeWithCountryName.Add("JP", "日本");
                KnownCountryCodeWithCountryName.Add("KE", "Kenya");
                KnownCountryCodeWithCountryName.Add("KG", "Kyrgyzstan");
                KnownCountryCodeWithCountryName.Add("KH", "Cambodia");
                KnownCountryCodeWithCountryName.Add("KI", "Kiribati");
                KnownCountryCodeWithCountryName.Add("KM", "Comoros");
                KnownCountryCodeWithCountryName.Add("KN", "St. Kitts & Nevis");
                KnownCountryCodeWithCountryName.Add("KP", "North Korea");
                KnownCountryCodeWithCountryName.Add("KR", "대한민국");
                KnownCountryCodeWithCountryName.Add("KW", "Kuwait");
                KnownCountryCodeWithCountryName.Add("KY", "Cayman Islands");
                KnownCountryCodeWithCountryName.Add("KZ", "Kazakhstan");
                KnownCountryCodeWithCountryName.Add("LA", "Laos");
                KnownCountryCodeWithCountryName.Add("LB", "Lebanon");
                KnownCountryCodeWithCountryName.Add("LC", "St. Lucia");
                KnownCountryCodeWithCountryName.Add("LI", "Liechtenstein");
                KnownCountryCodeWithCountryName.Add("LK", "Sri Lanka");
                KnownCountryCodeWithCountryName.Add("LR", "Liberia");
                KnownCountryCodeWithCountryName.Add("LS", "Lesotho");
                KnownCountryCodeWithCountryName.Add("LT", "Lithuania");
                KnownCountryCodeWithCountryName.Add("LU", "Luxembourg");
                KnownCountryCodeWithCountryName.Add("LV", "Latvia");
                KnownCountryCodeWithCountryName.Add("LY", "Libya");
                KnownCountryCodeWithCountryName.Add("MA", "Morocco");
                KnownCountryCodeWithCountryName.Add("MC", "Monaco");
                KnownCountryCodeWithCountryName.Add("MD", "Moldova");
                KnownCountryCodeWithCountryName.Add("ME", "Montenegro");
                KnownCountryCodeWithCountryName.Add("MF", "St. Martin");
                KnownCountryCodeWithCountryName.Add("MG", "Madagascar");
                KnownCountryCodeWithCountryName.Add("MH", "Marshall Islands");
                KnownCountryCodeWithCountryName.Add("MK", "Macedonia");
                KnownCountryCodeWithCountryName.Add("ML", "Mali");
                KnownCountryCodeWithCountryName.Add("MM", "Myanmar (Burma)");
                KnownCountryCodeWithCountryName.Add("MN", "Mongolia");
                KnownCountryCodeWithCountryName.Add("MO", "澳門");
                KnownCountryCodeWithCountryName.Add("MP", "Northern Mariana Islands");
                KnownCountryCodeWithCountryName.Add("MQ", "Martinique");
                KnownCountryCodeWithCountryName.Add("MR", "Mauritania");
                KnownCountryCodeWithCountryName.Add("MS", "Montserrat");
                KnownCountryCodeWithCountryName.Add("MT", "Malta");
                KnownCountryCodeWithCountryName.Add("MU", "Mauritius");
                KnownCountryCodeWithCountryName.Add("MV", "Maldives");
                KnownCountryCodeWithCountryName.Add("MW", "Malawi");
                KnownCountryCodeWithCountryName.Add("MX", "Mexico");
                KnownCountryCodeWithCountryName.Add("MY", "Malaysia");
                KnownCountryCodeWithCountryName.Add("MZ", "Mozambique");
                KnownCountryCodeWithCountryName.Add("NA", "Namibia");
                KnownCountryCodeWithCountryName.Add("NC", "New Caledonia");
                KnownCountryCodeWithCountryName.Add("NE", "Niger");
                KnownCountryCodeWithCountryName.Add("NF", "Norfolk Island");
                KnownCountryCodeWithCountryName.Add("NG", "Nigeria");
                KnownCountryCodeWithCountryName.Add("NI", "Nicaragua");
                KnownCountryCodeWithCountryName.Add("NL", "Nederland");
                KnownCountryCodeWithCountryName.Add("NO", "Norge");
                KnownCountryCodeWithCountryName.Add("NP", "Nepal");
                KnownCountryCodeWithCountryName.Add("NR", "Nauru");
                KnownCountryCodeWithCountryName.Add("NU", "Niue");
                KnownCountryCodeWithCountryName.Add("NZ", "New Zealand");
                KnownCountryCodeWithCountryName.Add("OM", "Oman");
                KnownCountryCodeWithCountryName.Add("PA", "Panama");
                KnownCountryCodeWithCountryName.Add("PE", "Peru");
                KnownCountryCodeWithCountryName.Add("PF", "French Polynesia");
                KnownCountryCodeWithCountryName.Add("PG", "Papua New Guinea");
                KnownCountryCodeWithCountryName.Add("PH", "Philippines");
                KnownCountryCodeWithCountryName.Add("PK", "Pakistan");
                KnownCountryCodeWithCountryName.Add("PL", "Polska");
                KnownCountryCodeWithCountryName.Add("PM", "St. Pierre & Miquelon");
                KnownCountryCodeWithCountryName.Add("PN", "Pitcairn Islands");
                KnownCountryCodeWithCountryName.Add("PR", "Puerto Rico");
                KnownCountryCodeWithCountryName.Add("PS", "Palestinian Territories");
                KnownCountryCodeWithCountryName.Add("PT", "Portugal");
                KnownCountryCodeWithCountryName.Add("PW", "Palau");
                KnownCountryCodeWithCountryName.Add("PY", "Paraguay");
                KnownCountryCodeWithCountryName.Add("QA", "Qatar");
                KnownCountryCodeWithCountryName.Add("RE", "Réunion");
                KnownCountryCodeWithCountryName.Add("RO", "Romania");
                KnownCountryCodeWithCountryName.Add("RS", "Serbia");
                KnownCountryCodeWithCountryName.Add("RU", "Россия");
                KnownCountryCodeWithCountryName.Add("RW", "Rwanda");
                KnownCountryCodeWithCountryName.Add("SA", "Saudi Arabia");
                KnownCountryCodeWithCountryName.Add("SB", "Solomon Islands");
                KnownCountryCodeWithCountryName.Add("SC", "Seychelles");
                KnownCountryCodeWithCountryName.Add("SD", "Sudan");
                KnownCountryCodeWithCountryName.Add("SE", "Sverige");
                KnownCountryCodeWithCountryName.Add("SG", "Singapore");
                KnownCountryCodeWithCountryName.Add("SH", "St. Helena");
                KnownCountryCodeWithCountryName.Add("SI", "Slovenia");
                KnownCountryCodeWithCountryName.Add("SJ", "Svalbard & Jan Mayen");
                KnownCountryCodeWithCountryName.Add("SK", "Slovakia");
                KnownCountryCodeWithCountryName.Add("SL", "Sierra Leone");
                KnownCountryCodeWithCountryName.Add("SM", "San Marino");
                KnownCountryCodeWithCountryName.Add("SN", "Senegal");
                KnownCountryCodeWithCountryName.Add("SO", "Somalia");
                KnownCountryCodeWithCountryName.Add("SR", "Suriname");
                KnownCountryCodeWithCountryName.Add("SS", "South Sudan");
                KnownCountryCodeWithCountryName.Add("ST", "São Tomé & Príncipe");
                KnownCountryCodeWithCountryName.Add("SV", "El Salvador");
                KnownCountryCodeWithCountryName.Add("SX", "Sint Maarten");
                KnownCountryCodeWithCountryName.Add("SY", "Syria");
                KnownCountryCodeWithCountryName.Add("SZ", "Swaziland");
                KnownCountryCodeWithCountryName.Add("TC", "Turks & Caicos Islands");
                KnownCountryCodeWithCountryName.Add("TD", "Chad");
                KnownCountryCodeWithCountryName.Add("TF", "French Southern Territories");
                KnownCountryCodeWithCountryName.Add("TG", "Togo");
                KnownCountryCodeWithCountryName.Add("TH", "Thailand");
                KnownCountryCodeWithCountryName.Add("TJ", "Tajikistan");
                KnownCountryCodeWithCountryName.Add("TK", "Tokelau");
                KnownCountryCodeWithCountryName.Add("TL", "Timor-Leste");
                KnownCountryCodeWithCountryName.Add("TM", "Turkmenistan");
                KnownCountryCodeWithCountryName.Add("TN", "Tunisia");
                KnownCountryCodeWithCountryName.Add("TO", "Tonga");
                KnownCountryCodeWithCountryName.Add("TR", "Turkey");
                KnownCountryCodeWithCountryName.Add("TT", "Trinidad & Tobago");
                KnownCountryCodeWithCountryName.Add("TV", "Tuvalu");
                KnownCountryCodeWithCountryName.Add("TW", "台灣");
                KnownCountryCodeWithCountryName.Add("TZ", "Tanzania");
                KnownCountryCodeWithCountryName.Add("UA", "Ukraine");
                KnownCountryCodeWithCountryName.Add("UG", "Uganda");
                KnownCountryCodeWithCountryName.Add("UM", "U.S. Outlying Islands");
                KnownCountryCodeWithCountryName.Add("US", "United States");
                KnownCountryCodeWithCountryName.Add("UY", "Uruguay");
                KnownCountryCodeWithCountryName.Add("UZ", "Uzbekistan");
                KnownCountryCodeWithCountryName.Add("VA", "Vatican City");
                KnownCountryCodeWithCountryName.Add("VC", "St. Vincent & Grenadines");
                KnownCountryCodeWithCountryName.Add("VE", "Venezuela");
                KnownCountryCodeWithCountryName.Add("VG", "British Virgin Islands");
                KnownCountryCodeWithCountryName.Add("VI", "U.S. Virgin Islands");
                KnownCountryCodeWithCountryName.Add("VN", "Vietnam");
                KnownCountryCodeWithCountryName.Add("VU", "Vanuatu");
                KnownCountryCodeWithCountryName.Add("WF", "Wallis & Futuna");
                KnownCountryCodeWithCountryName.Add("WS", "Samoa");
                KnownCountryCodeWithCountryName.Add("YE", "Yemen");
                KnownCountryCodeWithCountryName.Add("YT", "Mayotte");
                KnownCountryCodeWithCountryName.Add("ZA", "South Africa");
                KnownCountryCodeWithCountryName.Add("ZM", "Zambia");
                KnownCountryCodeWithCountryName.Add("ZW", "Zimbabwe");
            }

            /// <summary>
            /// Blocking counterpart of the async settings read: cached copy if any, with a
            /// background refresh when stale, otherwise fetch, save and return.
            /// </summary>
            protected override CountrySettings OnGetCountrySettings()
            {
                var lastCountrySettingsDataPair = GetCountrySettingsPairFromPreferences(_accountProxy);
                var lastCountrySettingsDataSaveDateInMilli = lastCountrySettingsDataPair.Key;
                var lastCountrySettingsData = lastCountrySettingsDataPair.Value;
                // The same no-cache test as the async read; a clamped negative save time also ends
                // up here.
                if (lastCountrySettingsDataSaveDateInMilli <= 0 || lastCountrySettingsData == null)
                {
                    //NoData
                    var countrySettingData = GetCountrySettingsDataFromUri(GetServerUri());
                    if (!SetCountrySettingsToPreferences(_accountProxy, countrySettingData))
                    {
                        Logger
                            .GetInstance(typeof(DefaultCountrySettingManager))
                            .Error("Can not save country settings", nameof(OnGetCountrySettings));
                    }

                    if (countrySettingData == null)
                    {
                        countrySettingData = JsonFactory.GetInstance().CreateJsonObject();
                    }

                    return new CountrySettings(countrySettingData);
                }

                // The staleness test below matches the async read: past the window, or a save time
                // in the future.
                var currentTimestampInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);
                if (lastCountrySettingsDataSaveDateInMilli + GetValidTimeInMilli() < currentTimestampInMilli ||
                    currentTimestampInMilli < lastCountrySettingsDataSaveDateInMilli)
                {
                    // The fetch and save run on a thread-pool thread, including all blocking retry
                    // pauses, while the caller returns at once with the cached copy; a refresh is
                    // started on every stale read, even if one is still running.
                    Task.Run(() =>
                    {
                        if (!SetCountrySettingsToPreferences(_accountProxy, GetCountrySettingsDataFromUri(GetServerUri())))
                        {
                            Logger
                                .GetInstance(typeof(DefaultCountrySettingManager))
                                .Error("Can not update cached country settings", nameof(OnGetCountrySettings));
                        }
                    });
                }

                return new CountrySettings(lastCountrySettingsData);
            }

            /// <summary>
            /// Builds the lookup URI from the account id the proxy reports now, so a changed
            /// account gives a different URI.
            /// </summary>
            protected override Uri OnGetServerUri()
            {
                return GetLookupServerUriWith(_accountProxy);
            }

            /// <summary>
            /// Blocking counterpart of the async supported-list builder: known table first, then a
            /// name-list fetch per unknown code.
            /// </summary>
            protected override List<CountryInfo> OnGetSupportedCountryList()
            {
                var result = new List<CountryInfo>();

                var supportedCountryListData = GetSupportedCountryListDataFromUri(GetSupportedListServerUri());
                if (supportedCountryListData == null)
                {
                    return result;
                }

                var jsonArray = supportedCountryListData.ParseJsonArray("cl");
                // The array size is read once before the loop.
                for (int i = 0, jsonArraySize = jsonArray.Size(); i < jsonArraySize; i++)
                {
                    var countryCode = jsonArray.ParseString(i);
                    if (string.IsNullOrWhiteSpace(countryCode))
                    {
                        continue;
                    }

                    var countryName = GetCountryNameFromKnownList(countryCode);
                    if (string.IsNullOrWhiteSpace(countryName))
                    {
                        countryName = GetCountryNameFromUri(GetCountryNameListServerUri(), countryCode);
                    }

                    if (string.IsNullOrWhiteSpace(countryName))
                    {
                        Logger
                            .GetInstance(typeof(DefaultCountrySettingManager))
                            .Error("Can not find country name with country code: " + countryCode, nameof(OnGetSupportedCountryList));
                        continue;
                    }

                    result.Add(new CountryInfo
                    {
                        CountryCodeAlpha2 = countryCode,
                        CountryName = countryName
                    });
                }

                return result;
            }

            /// <summary>
            /// Blocking registration for the bound account, using the register URI from
            /// configuration.
            /// </summary>
            protected override RegisterStatus OnRegister(string countryCode)
            {
                return RegisterCountryToUri(_accountProxy, GetRegisterServerUri(), countryCode);
            }

            /// <summary>
            /// Binds an Account object to the proxy and returns this manager so the factory can
            /// hand it out directly.
            /// </summary>
            protected override CountrySettingManager OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);
                return this;
            }

            /// <summary>
            /// Stores the id and token as the proxy's fallback values rather than an Account
            /// object, and returns this manager.
            /// </summary>
            protected override CountrySettingManager OnSetAccount(string accountId, string accountToken)
            {
                _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// Blocking counterpart of the async registration, with the same outcomes and the same
            /// token check on each attempt.
            /// </summary>
            private static RegisterStatus RegisterCountryToUri(AccountProxy accountProxy, Uri uri, string countryCode)
            {
                if (string.IsNullOrWhiteSpace(countryCode))
                {
                    return RegisterStatus.InvalidCountry;
                }

                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    // A failed token check requests a refresh, pauses one interval and uses up
                    // this attempt without sending.
                    if (!accountProxy.TokenVerifyManually())
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        return RegisterStatus.InvalidUri;
                    }

                    var serviceResponse = serviceRequest
                        .SetVerb("POST")
                        .SetBody(GetRequestBody(accountProxy.GetId(), countryCode))
                        .SetContentType("application/json")
                        .Process();
                    content = serviceResponse.Content;

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        return RegisterStatus.Ok;
                    }

                    if (serviceResponse.HttpStatus == HttpStatusCode.BadRequest)
                    {
                        var name = JsonFactory.GetInstance().GetJsonObject(content)?.ParseString("name");
                        if ("not found".Equals(name))
                        {
                            return RegisterStatus.InvalidCountry;
                        }
                    }

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return RegisterStatus.ServerError;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                Logger
                    .GetInstance(typeof(DefaultCountrySettingManager))
                    .Error("Unexpected response: " + content, nameof(RegisterCountryToUri));

                return RegisterStatus.Unknown;
            }

            /// <summary>
            /// Blocking save of the settings for the proxy's account; it rejects blank ids and null
            /// data in the same way and writes both keys in one commit.
            /// </summary>
            private static bool SetCountrySettingsToPreferences(AccountProxy account, JsonObject data)
            {
                var accountId = account?.GetId();
                if (string.IsNullOrWhiteSpace(accountId) || data == null)
                {
                    return false;
                }

                return PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                    .LoadPreferences(Label)
                    .Put(GetTimestampInMilliKey(accountId), Convert.ToTimestampInMilli(DateTime.UtcNow))
                    .Put(GetDataKey(accountId), data.ToString().EncryptToHex())
                    .Commit();
            }
        }
    }
}
