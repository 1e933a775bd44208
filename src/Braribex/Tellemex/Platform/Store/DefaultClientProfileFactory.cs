/*
 * Supplies a client profile holding a list of tags that describe the local machine, cached in
 * preferences under the "client_profile" label. Initialization, whether synchronous or
 * asynchronous, first reads the cached JSON and its save time, using keys derived from a SHA-1 hex
 * of the service URI. With no usable cache, it builds tags from the Windows version and OS
 * architecture, or else POSTs machine details to the configured service with retries, then saves
 * and keeps the result. With a cache that is expired or dated in the future, it starts a
 * background refresh but still returns the cached data. OnGetTags and ToString then read the JSON
 * object held by the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Crypto;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;
using Braribex.Vita.Core.Preference;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Preference;
using Braribex.Tellemex.Platform.Util;
using Convert = Braribex.Vita.Core.Util.Convert;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Client profile factory.
    /// </summary>
    internal class DefaultClientProfileFactory : ClientProfileFactory
    {
        /// <inheritdoc />
        /// <summary>
        /// Gets the client profile asynchronously.
        /// </summary>
        /// <returns>A task of the final client profile including information for current client.</returns>
        protected override Task<ClientProfile> OnGetClientProfileAsync()
        {
            // Each call builds a new profile and runs its initialization, so every caller repeats
            // the cache check.
            return new DefaultClientProfile().InitializeAsync();
        }

        /// <inheritdoc />
        /// <summary>
        /// Gets the client profile.
        /// </summary>
        /// <returns>A final client profile including information for current client.</returns>
        protected override ClientProfile OnGetClientProfile()
        {
            return new DefaultClientProfile().Initialize();
        }

        /// <summary>
        /// Default implementation of client profile.
        /// </summary>
        public class DefaultClientProfile : ClientProfile
        {
            /// <summary>
            /// Suffix of key of data.
            /// </summary>
            private const string KeySuffixData = "_data";

            /// <summary>
            /// Suffix of key of timestamp in milli.
            /// </summary>
            private const string KeySuffixTimestampInMilli = "_tms";

            /// <summary>
            /// Name of label for query in preferences.
            /// </summary>
            private const string Label = "client_profile";

            /// <summary>
            /// JSON object of client profile.
            /// </summary>
            private JsonObject _jsonObject;

            /// <summary>
            /// Gets client profile data from an URI asynchronously.
            /// </summary>
            /// <param name="uri">The URI.</param>
            /// <returns>A task of the of JSON object for client profile data.</returns>
            private static async Task<JsonObject> GetClientProfileDataFromUriAsync(Uri uri)
            {
                // A null URI yields null at once, which the callers treat like a failed fetch:
                // nothing gets cached.
                if (uri == null)
                {
                    return null;
                }

                var content = string.Empty;
                // Both values are read once per fetch, and their getters fall back to built-in
                // defaults when the configured values are out of range.
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                // The loop counts down to zero, so it makes retryCount + 1 attempts. With a count
                // of 2, i takes 2, 1 and 0, giving three attempts, and only the attempt at i = 0
                // logs its error.
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    // A new request is built for each attempt because an HttpWebRequest can be
                    // sent only once. A null request ends the fetch immediately with no further
                    // attempts.
                    var request = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                    if (request == null)
                    {
                        return null;
                    }

                    request.Method = "POST";
                    request.ContentType = "application/json";
                    request.Accept = "application/vnd.braribex.dmvr.app-tag+json";

                    // The body is rebuilt for every attempt. ContentLength is the UTF-8 byte count
                    // and must match exactly what is written to the request stream.
                    var requestBodyInBytes = Encoding.UTF8.GetBytes(GetRequestBody());
                    request.ContentLength = requestBodyInBytes.Length;
                    try
                    {
                        using (var requestStream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                        {
                            await requestStream.WriteAsync(requestBodyInBytes, 0, requestBodyInBytes.Length).ConfigureAwait(false);
                        }

                        // The request stream is already closed here, so the body is complete
                        // before the response is requested; the whole response is then read as
                        // UTF-8 text.
                        using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                        {
                            using (var responseStream = response?.GetResponseStream())
                            {
                                if (responseStream == null)
                                {
                                    // A missing response stream skips both the content check and
                                    // the wait below, so the next attempt starts at once. On the
                                    // last attempt it simply ends the loop with content still
                                    // empty.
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
                        // Failures on earlier attempts stay silent, so only a fully exhausted
                        // retry run is logged.
                        if (i <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultClientProfile)).Error($"Cannot get successful response in async with uri: {request.RequestUri}. {e.Message}", "GetClientProfileDataFromUriAsync");
                        }
                        // A WebException for an HTTP error status carries the server's response,
                        // and disposing it releases the connection before the next attempt.
                        e.Response?.Dispose();
                    }
                    catch (Exception e)
                    {
                        if (i <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultClientProfile)).Error(e.ToString(), "GetClientProfileDataFromUriAsync");
                        }
                    }

                    // Content carries over between attempts and changes only on a successful read,
                    // so the first non-blank body ends the loop. A whitespace-only body counts as
                    // a failure and is retried.
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        Logger.GetInstance(typeof(DefaultClientProfile)).Info("content in async: " + content, "GetClientProfileDataFromUriAsync");
                        break;
                    }

                    // The condition never becomes true, so this always waits the full interval and
                    // blocks the thread, even inside the asynchronous method. It also runs after
                    // the final failed attempt, adding one more interval before returning.
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                return JsonFactory.GetInstance().GetJsonObject(content);
            }

            /// <summary>
            /// Gets pair of client profile from preferences asynchronously.
            /// </summary>
            /// <param name="serviceUri">URI of the service.</param>
            /// <returns>A task of the pair of client profile.</returns>
            private static async Task<KeyValuePair<long, JsonObject>> GetClientProfilePairFromPreferencesAsync(Uri serviceUri)
            {
                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
                // If the stored data is missing or does not parse, the method returns a default
                // pair. Its Key of 0 and null Value make the caller fetch fresh data.
                var clientProfileData = JsonFactory.GetInstance().GetJsonObject(preferences.ParseString(GetDataKey(serviceUri)));

                if (clientProfileData == null)
                {
                    return new KeyValuePair<long, JsonObject>();
                }

                var timestampInMilli = preferences.ParseLong(GetTimestampInMilliKey(serviceUri));
                // A negative stored timestamp is clamped to 0. The caller's <= 0 test then treats
                // it as no cache, so the saved data is replaced rather than used.
                if (timestampInMilli < 0)
                {
                    timestampInMilli = 0;
                }

                return new KeyValuePair<long, JsonObject>(timestampInMilli, clientProfileData);
            }

            /// <inheritdoc />
            /// <summary>
            /// Initializes this instance asynchronously.
            /// </summary>
            /// <returns>A task of initialized this client profile object.</returns>
            protected override async Task<ClientProfile> OnInitializeAsync()
            {
                // The URI is resolved first because the cache keys are derived from it, so
                // changing the configured URI starts from an empty cache.
                var serviceUri = GetServerUri();
                var clientProfilePair = await GetClientProfilePairFromPreferencesAsync(serviceUri).ConfigureAwait(false);
                var cachedTimestampInMilli = clientProfilePair.Key;
                var lastClientProfileData = clientProfilePair.Value;

                if (cachedTimestampInMilli <= 0 || lastClientProfileData == null)
                {
                    // Local OS detection wins, and the network call is made only when the known
                    // list cannot classify this machine.
                    _jsonObject = GetClientProfileDataFromKnownList() ?? await GetClientProfileDataFromUriAsync(serviceUri).ConfigureAwait(false);
                    // A failed save is logged but does not stop initialization. A null result can
                    // never be saved, so it always lands in this branch.
                    if (!await SetClientProfileToPreferencesAsync(serviceUri, _jsonObject).ConfigureAwait(false))
                    {
                        Logger.GetInstance(typeof(DefaultClientProfile)).Error("Can not save client profile in async", "OnInitializeAsync");
                    }

                    // The empty object takes the place of a failed fetch so later reads on this
                    // instance do not meet null. It is not cached, so the next initialization
                    // tries again.
                    if (_jsonObject == null)
                    {
                        _jsonObject = JsonFactory.GetInstance().CreateJsonObject();
                    }

                    return this;
                }

                var currentTimestampInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);
                // Refresh when the cache is older than the valid time or dated after now. For
                // example, with a valid time of 60,000 ms, a cache saved at 1,000,000 is refreshed
                // once the clock passes 1,060,000. A cache saved at 2,000,000 is refreshed
                // whenever the clock reads earlier than that.
                if (cachedTimestampInMilli + GetValidTimeInMilli() < currentTimestampInMilli ||
                    currentTimestampInMilli < cachedTimestampInMilli)
                {
                    // The refresh runs in the background, and this call does not wait for it. This
                    // instance keeps the old cached data; the new data shows only on a later
                    // initialization.
                    Task.Run(async () =>
                    {
                        // The refresh uses the same source order as the first-use path. Unlike
                        // that path, it substitutes nothing when both sources fail, so the old
                        // cache entry and its timestamp stay as they were.
                        var data = GetClientProfileDataFromKnownList() ?? await GetClientProfileDataFromUriAsync(GetServerUri()).ConfigureAwait(false);
                        if (!await SetClientProfileToPreferencesAsync(serviceUri, data).ConfigureAwait(false))
                        {
                            Logger.GetInstance(typeof(DefaultClientProfile)).Error("Can not update cached client profile in async", "OnInitializeAsync");
                        }
                    });
                }

                _jsonObject = lastClientProfileData;
                return this;
            }

            /// <summary>
            /// Sets the client profile to preferences asynchronously.
            /// </summary>
            /// <param name="serviceUri">URI of the service.</param>
            /// <param name="data">A JSON object for client profile data.</param>
            /// <returns>A task of whether the process succeeded.</returns>
            private static async Task<bool> SetClientProfileToPreferencesAsync(Uri serviceUri, JsonObject data)
            {
                // Null data writes nothing, leaving any older cache entry and its timestamp
                // untouched.
                if (data == null)
                {
                    return false;
                }

                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
                // The timestamp records save time, not fetch time. Both keys go out in one commit,
                // whose result becomes the return value.
                return await preferences
                    .Put(GetTimestampInMilliKey(serviceUri), Convert.ToTimestampInMilli(DateTime.UtcNow))
                    .Put(GetDataKey(serviceUri), data.ToString())
                    .CommitAsync().ConfigureAwait(false);
            }

            /// <summary>
            /// Gets client profile data from known list.
            /// </summary>
            /// <returns>A JSON object for client profile data.</returns>
            private static JsonObject GetClientProfileDataFromKnownList()
            {
                // Only the Win32NT platform is classified locally. Any other platform returns
                // null, so the caller falls back to the service.
                var os = Environment.OSVersion;
                var platform = os.Platform.ToString();
                if (!platform.Equals("Win32NT"))
                {
                    Logger.GetInstance(typeof(DefaultClientProfile)).Error("Can not detect os platform: " + platform, "GetClientProfileDataFromKnownList");
                    return null;
                }

                var ecTags = JsonFactory.GetInstance().CreateJsonArray();
                // Only major.minor is compared, so a 10.0.x version becomes "10.0" and maps to
                // os:win10. Any version outside the four listed pairs returns null.
                var version = os.Version.ToString(2) ?? string.Empty;
                if (version.Equals("6.1"))
                {
                    ecTags.Append("os:win7");
                }
                else if (version.Equals("6.2"))
                {
                    ecTags.Append("os:win8");
                }
                else if (version.Equals("6.3"))
                {
                    ecTags.Append("os:win8.1");
                }
                else if (version.Equals("10.0"))
                {
                    ecTags.Append("os:win10");
                }
                else
                {
                    Logger.GetInstance(typeof(DefaultClientProfile)).Error("Can not detect os version: " + version, "GetClientProfileDataFromKnownList");
                    return null;
                }

                // The architecture must be 32- or 64-bit. Any other value returns null even though
                // an OS tag was already appended, so no partial tag list escapes.
                var osBits = Braribex.Vita.Core.Runtime.Platform.DetectOsArch();
                if (osBits == Braribex.Vita.Core.Runtime.Platform.OsArch.Bit32)
                {
                    ecTags.Append("osbits:32");
                }
                else if (osBits == Braribex.Vita.Core.Runtime.Platform.OsArch.Bit64)
                {
                    ecTags.Append("osbits:64");
                }
                else
                {
                    Logger.GetInstance(typeof(DefaultClientProfile)).Error("Can not detect os architecture: " + osBits, "GetClientProfileDataFromKnownList");
                    return null;
                }

                // The result has the shape OnGetTags reads, for example an ecTags array holding
                // "os:win10" then "osbits:64".
                return JsonFactory.GetInstance().CreateJsonObject()
                    .Put("ecTags", ecTags);
            }

            /// <summary>
            /// Gets client profile data from an URI.
            /// </summary>
            /// <param name="uri">The URI.</param>
            /// <returns>A JSON object for client profile data.</returns>
            private static JsonObject GetClientProfileDataFromUri(Uri uri)
            {
                // Blocking twin of GetClientProfileDataFromUriAsync with the same attempt count,
                // logging, wait and continue rules; a change to one belongs in both.
                if (uri == null)
                {
                    return null;
                }

                var content = string.Empty;
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    var request = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                    if (request == null)
                    {
                        return null;
                    }

                    request.Method = "POST";
                    request.ContentType = "application/json";
                    request.Accept = "application/vnd.braribex.dmvr.app-tag+json";

                    var requestBodyInBytes = Encoding.UTF8.GetBytes(GetRequestBody());
                    request.ContentLength = requestBodyInBytes.Length;
                    try
                    {
                        using (var requestStream = request.GetRequestStream())
                        {
                            requestStream.Write(requestBodyInBytes, 0, requestBodyInBytes.Length);
                        }

                        using (var response = request.GetResponse())
                        {
                            using (var responseStream = response.GetResponseStream())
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
                        if (i <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultClientProfile)).Error($"Cannot get successful response with uri: {request.RequestUri}. {e.Message}", "GetClientProfileDataFromUri");
                        }
                        e.Response?.Dispose();
                    }
                    catch (Exception e)
                    {
                        if (i <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultClientProfile)).Error(e.ToString(), "GetClientProfileDataFromUri");
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        Logger.GetInstance(typeof(DefaultClientProfile)).Info("content: " + content, "GetClientProfileDataFromUri");
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                return JsonFactory.GetInstance().GetJsonObject(content);
            }

            /// <summary>
            /// Gets pair of client profile from preferences.
            /// </summary>
            /// <param name="serviceUri">URI of the service.</param>
            /// <returns>A pair of timestamp and client profile.</returns>
            private static KeyValuePair<long, JsonObject> GetClientProfilePairFromPreferences(Uri serviceUri)
            {
                // Same cache read as the asynchronous version: a default pair when no data parses,
                // and a negative timestamp clamped to 0.
                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
                var clientProfileData = JsonFactory.GetInstance().GetJsonObject(preferences.ParseString(GetDataKey(serviceUri)));

                if (clientProfileData == null)
                {
                    return new KeyValuePair<long, JsonObject>();
                }

                var timestampInMilli = preferences.ParseLong(GetTimestampInMilliKey(serviceUri));
                if (timestampInMilli < 0)
                {
                    timestampInMilli = 0;
                }

                return new KeyValuePair<long, JsonObject>(timestampInMilli, clientProfileData);
            }

            /// <inheritdoc />
            /// <summary>
            /// Gets the URI for BRARIBEX client profile.
            /// </summary>
            /// <returns>An URI of server.</returns>
            protected override Uri OnGetServerUri()
            {
                // A configured value overrides the built-in default. new Uri throws on a null or
                // malformed string, and nothing here catches that exception.
                var uriString = Config.GetInstance()
                    .Get("BraribexTellemexPlatformStoreClientProfileUri", FeatureFactory.Internal.ClientProfileUri);
                return new Uri(uriString);
            }

            /// <inheritdoc />
            /// <summary>
            /// Gets a list of client tag.
            /// </summary>
            /// <returns>A list of client tag.</returns>
            protected override List<string> OnGetTags()
            {
                // Before initialization, or when the held object has no ecTags array, this returns
                // null rather than an empty list.
                var ecTags = _jsonObject?.ParseJsonArray("ecTags");
                if (ecTags == null)
                {
                    return null;
                }

                var arraySize = ecTags.Size();
                var tags = new List<string>();
                for (var i = 0; i < arraySize; i++)
                {
                    // Entries are read by index in stored order; the known-list path stores the OS
                    // tag before the bits tag.
                    tags.Add(ecTags.ParseString(i));
                }

                return tags;
            }

            /// <inheritdoc />
            /// <summary>
            /// Initializes this instance.
            /// </summary>
            /// <returns>Initialized this client profile object.</returns>
            protected override ClientProfile OnInitialize()
            {
                // Blocking twin of OnInitializeAsync, with the same cache test, the same source
                // order and the same empty-object default.
                var serviceUri = GetServerUri();
                var clientProfilePair = GetClientProfilePairFromPreferences(serviceUri);
                var cachedTimestampInMilli = clientProfilePair.Key;
                var lastClientProfileData = clientProfilePair.Value;

                if (cachedTimestampInMilli <= 0 || lastClientProfileData == null)
                {
                    _jsonObject = GetClientProfileDataFromKnownList() ?? GetClientProfileDataFromUri(serviceUri);
                    if (!SetClientProfileToPreferences(serviceUri, _jsonObject))
                    {
                        Logger.GetInstance(typeof(DefaultClientProfile)).Error("Can not save client profile", "OnInitialize");
                    }

                    if (_jsonObject == null)
                    {
                        _jsonObject = JsonFactory.GetInstance().CreateJsonObject();
                    }

                    return this;
                }

                var currentTimestampInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);
                if (cachedTimestampInMilli + GetValidTimeInMilli() < currentTimestampInMilli ||
                    currentTimestampInMilli < cachedTimestampInMilli)
                {
                    // The retries and waits of the fetch run on a thread-pool thread, so a slow
                    // service occupies that thread rather than the caller of OnInitialize.
                    Task.Run(() =>
                    {
                        var data = GetClientProfileDataFromKnownList() ?? GetClientProfileDataFromUri(GetServerUri());
                        if (!SetClientProfileToPreferences(serviceUri, data))
                        {
                            Logger.GetInstance(typeof(DefaultClientProfile)).Error("Can not update cached client profile", "OnInitialize");
                        }
                    });
                }

                _jsonObject = lastClientProfileData;
                return this;
            }

            /// <summary>
            /// Gets count of connection retry.
            /// </summary>
            /// <returns>An integer.</returns>
            private static int GetConnectionRetryCount()
            {
                var connectionRetryCount = FeatureFactory.Internal.ClientProfileConnectionRetryCount;
                var configuredRetryCountNumber = Config.GetInstance()
                    .GetInt("BraribexTellemexPlatformStoreClientProfileConnectionRetryCount", connectionRetryCount);

                // A configured count is accepted only from 0 to ten times the built-in default.
                // With a default of 3, values 0 to 30 pass, while -1 or 31 fall back to 3. A value
                // of 0 means a single attempt.
                if (configuredRetryCountNumber < 0 || configuredRetryCountNumber > (connectionRetryCount * 10))
                {
                    configuredRetryCountNumber = connectionRetryCount;
                }

                return configuredRetryCountNumber;
            }

            /// <summary>
            /// Gets interval in second for connection retry.
            /// </summary>
            /// <returns>An integer.</returns>
            private static int GetConnectionRetryIntervalInSec()
            {
                var connectionRetryIntervalInSec = FeatureFactory.Internal.ClientProfileConnectionRetryIntervalInSec;
                var configuredConnectionRetryIntervalInSec = Config.GetInstance()
                    .GetInt("BraribexTellemexPlatformStoreClientProfileConnectionRetryIntervalInSec", connectionRetryIntervalInSec);

                // The accepted range is 0 to a thousand times the default. With a default of 5,
                // values 0 to 5,000 pass and anything else reverts to 5. A value of 0 means
                // attempts follow each other with no wait.
                if (configuredConnectionRetryIntervalInSec < 0 || configuredConnectionRetryIntervalInSec > (connectionRetryIntervalInSec * 1000))
                {
                    configuredConnectionRetryIntervalInSec = connectionRetryIntervalInSec;
                }

                return configuredConnectionRetryIntervalInSec;
            }

            /// <summary>
            /// Builds the data key for saving caching data.
            /// </summary>
            /// <param name="serviceUri">URI of the service.</param>
            /// <returns>A string of the data key for saving caching data.</returns>
            private static string GetDataKey(Uri serviceUri)
            {
                // Putting a SHA-1 hex of the full URI string before the suffix gives each service
                // URI its own cache entry. A null URI falls back to the bare "_data" key.
                return serviceUri == null ? KeySuffixData : $"{Sha1.GetInstance().GenerateInHex(serviceUri.ToString())}{KeySuffixData}";
            }

            /// <summary>
            /// Gets request body.
            /// </summary>
            /// <returns>A string for request body.</returns>
            private static string GetRequestBody()
            {
                // Sent on every fetch attempt: the platform name, the major.minor version, and
                // "64" for a 64-bit OS. Any other architecture is reported as "32".
                var os = Environment.OSVersion;
                return JsonFactory.GetInstance().CreateJsonObject()
                    .Put("platform", os.Platform.ToString())
                    .Put("version", os.Version.ToString(2))
                    .Put("osBits", Braribex.Vita.Core.Runtime.Platform.DetectOsArch() == Braribex.Vita.Core.Runtime.Platform.OsArch.Bit64 ? "64" : "32")
                    .ToString();
            }

            /// <summary>
            /// Builds the timestamp key for saving caching timestamp.
            /// </summary>
            /// <param name="serviceUri">URI of the service.</param>
            /// <returns>A string of the timestamp key for saving caching timestamp.</returns>
            private static string GetTimestampInMilliKey(Uri serviceUri)
            {
                // Built the same way as the data key, so both entries for one URI share a hash
                // prefix and differ only in suffix.
                return serviceUri == null ? KeySuffixTimestampInMilli : $"{Sha1.GetInstance().GenerateInHex(serviceUri.ToString())}{KeySuffixTimestampInMilli}";
            }

            /// <summary>
            /// Gets valid time of caching in milliseconds.
            /// </summary>
            /// <returns>An integer.</returns>
            private static int GetValidTimeInMilli()
            {
                // There is no range check here. Being an int, the valid time tops out at
                // 2,147,483,647 ms, about 24.8 days. A negative value marks practically every
                // cache as stale, starting a background refresh on each initialization.
                return Config.GetInstance()
                    .GetInt("BraribexTellemexPlatformStoreClientProfileValidTimeInMilli", FeatureFactory.Internal.ClientProfileValidTimeInMilli);
            }

            /// <summary>
            /// Sets the client profile to preferences.
            /// </summary>
            /// <param name="serviceUri">URI of the service.</param>
            /// <param name="data">A JSON object for client profile data.</param>
            /// <returns>Whether the process succeeded.</returns>
            private static bool SetClientProfileToPreferences(Uri serviceUri, JsonObject data)
            {
                // Null data is refused before preferences are opened. Otherwise the timestamp and
                // data are written and committed together, like the asynchronous save.
                if (data == null)
                {
                    return false;
                }

                return PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label)
                    .Put(GetTimestampInMilliKey(serviceUri), Convert.ToTimestampInMilli(DateTime.UtcNow))
                    .Put(GetDataKey(serviceUri), data.ToString())
                    .Commit();
            }

            /// <inheritdoc />
            /// <summary>
            /// Returns a human readable String of client profile.
            /// </summary>
            /// <returns>A string representation of client profile.</returns>
            public override string ToString()
            {
                // Returns an empty string before initialization, while no JSON object is held.
                return _jsonObject?.ToString() ?? string.Empty;
            }
        }
    }
}
