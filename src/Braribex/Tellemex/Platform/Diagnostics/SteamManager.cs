/*
 * Finds a Steam client installed on Windows and looks up a store header image for a Steam app,
 * keeping the image URI in a preferences store. For the image, the app ID is normalized first. The
 * cached URI and its write time are then read under keys built from that ID. On a miss, the URI is
 * fetched from the store's app details endpoint and saved before it is returned. When the entry is
 * stale or dated in the future, a background task refreshes it while the old URI is returned. For
 * the runtime, the install path comes from the registry and is accepted only if Steam.exe exists
 * there; the version comes from a package manifest, and library folders come from
 * libraryfolders.vdf via a small VDF tokenizer that builds a KeyValues tree. Each public operation
 * has a blocking and an async twin that share the same helpers and preference keys.
 */
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Preference;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Preference;
using Braribex.Tellemex.Platform.Util;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Braribex.Tellemex.Platform.Diagnostics
{
    /// <summary>
    /// The methods and properties declared directly on this class are all static. The state shared
    /// between calls is the preferences store named by Label.
    /// </summary>
    internal class SteamManager
    {
        // For steam appid, should be integer
        public static string AppIdPrefix { get; } = "steam.app.";

        /// <summary>
        /// Built by Windows.GetRuntimeListInPlatform and its async twin. PackageVersion is null
        /// when the manifest is missing or has no version line. LibraryPaths holds the install
        /// directory first, then the VDF library folders.
        /// </summary>
        public class SteamInfo
        {
            public DirectoryInfo InstallPath { set; get; }
            public string PackageVersion { set; get; }
            public List<DirectoryInfo> LibraryPaths { set; get; }
        }

        /// <summary>
        /// These three constants are joined onto the app ID to form preference keys. For app ID
        /// "440" the URI is stored under "440_header_data" and the write time under
        /// "440_header_tms".
        /// </summary>
        private const string KeyInfixHeader = "_header";
        private const string KeySuffixData = "_data";
        private const string KeySuffixTimestampInMilli = "_tms";

        /// <summary>
        /// Names the single preferences store that both the read and the write helpers load, so the
        /// cache entries of all app IDs live together.
        /// </summary>
        private const string Label = "steam_image_uri";

        /// <summary>
        /// Returns the default pair (0, null) for a blank ID, a missing entry or an unparsable URI.
        /// Callers treat a timestamp of 0 or below, or a null URI, as a cache miss.
        /// </summary>
        private static async Task<KeyValuePair<long, Uri>> GetHeaderImagePairFromPreferencesAsync(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new KeyValuePair<long, Uri>();
            }

            var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                .LoadPreferencesAsync(Label).ConfigureAwait(false);

            var uriData = preferences.ParseString(GetHeaderDataKey(appId));
            if (uriData == null)
            {
                return new KeyValuePair<long, Uri>();
            }

            var uri = ParseUri(uriData);
            if (uri == null)
            {
                return new KeyValuePair<long, Uri>();
            }

            // A negative stored time is clamped to 0. GetHeaderImageUriFromStoreAsync then counts
            // the entry as a miss and fetches again.
            var timestampInMilli = preferences.ParseLong(GetHeaderTimestampInMilliKey(appId));
            if (timestampInMilli < 0)
            {
                timestampInMilli = 0;
            }

            return new KeyValuePair<long, Uri>(timestampInMilli, uri);
        }

        /// <summary>
        /// Builds the app details URL, performs a GET and hands the JSON body to
        /// ParseHeaderImageUri. A null stream, any exception while requesting or reading, or a body
        /// without a usable image all end in null.
        /// </summary>
        private static async Task<Uri> GetHeaderImageUriFromServerAsync(string appId)
        {
            var url = GetAppDetailsUri(appId);
            if (url == null)
            {
                return null;
            }

            // CreateDefault picks the handler by URI scheme. If the configured endpoint is not
            // http or https, the cast yields null and the method logs and returns null.
            var request = WebRequest.CreateDefault(url) as HttpWebRequest;
            if (request == null)
            {
                Logger.GetInstance(typeof(SteamManager)).Error(
                    "Can not create HTTP request from URI: " + url,
                    "GetHeaderImageUriFromServerAsync"
                );
                return null;
            }

            try
            {
                using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                {
                    using (var stream = response.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            using (var streamReader = new StreamReader(stream, Encoding.UTF8))
                            {
                                var json = await streamReader.ReadToEndAsync().ConfigureAwait(false);
                                // appId here is the digits-only form, which is the top-level key
                                // of the store's JSON reply.
                                return ParseHeaderImageUri(JsonFactory.GetInstance().GetJsonObject(json), appId);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(SteamManager)).Error(
                    "Can not get response: " + ex.Message,
                    "GetHeaderImageUriFromServerAsync"
                );
            }
            return null;
        }

        /// <summary>
        /// The public async entry point. The cache is checked first. A miss waits for the network,
        /// while a hit returns at once and may start a background refresh. Input such as
        /// "steam.app.440" or "440" is accepted; anything else yields null.
        /// </summary>
        public static async Task<Uri> GetHeaderImageUriFromStoreAsync(string appId)
        {
            var targetAppId = ParseAppId(appId);
            if (string.IsNullOrWhiteSpace(targetAppId))
            {
                return null;
            }

            var header = await GetHeaderImagePairFromPreferencesAsync(targetAppId).ConfigureAwait(false);
            var lastTimestampInMilli = header.Key;
            var lastHeaderImageUri = header.Value;

            // On a miss the fetched value is returned even if it is null. The save helper refuses
            // a null URI and returns false, so the error is logged, nothing is stored, and the
            // next call tries the server again.
            if (lastTimestampInMilli <= 0 || lastHeaderImageUri == null)
            {
                var imageUri = await GetHeaderImageUriFromServerAsync(targetAppId).ConfigureAwait(false);
                if (!await SetHeaderImageUriToPreferencesAsync(targetAppId, imageUri)
                        .ConfigureAwait(false))
                {
                    Logger.GetInstance(typeof(SteamManager)).Error(
                        "Can not save header image URI",
                        "GetHeaderImageUriFromStoreAsync"
                    );
                }
                return imageUri;
            }

            var nowInMilli = Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow);
            // Example with a valid time of 60,000 ms: cached time 1,000,000 and now 1,070,000
            // gives 1,060,000 < 1,070,000, so a refresh starts. A cached time of 2,000,000 with
            // now at 1,070,000 also refreshes, because the entry lies in the future.
            if (lastTimestampInMilli + GetValidTimeInMilli() < nowInMilli ||
                nowInMilli < lastTimestampInMilli
            )
            {
                // If cached data is too old (more than valid time) or cached timestamp is larger than local timestamp (client has change timestamp), asynchronously update cached data.
                Task.Run(async () =>
                {
                    // This task is not awaited, and the caller has already returned the cached
                    // URI. If the fetch returns null, the save helper writes nothing and the stale
                    // entry stays as it was.
                    var imageUri = await GetHeaderImageUriFromServerAsync(targetAppId)
                        .ConfigureAwait(false);
                    if (!await SetHeaderImageUriToPreferencesAsync(targetAppId, imageUri)
                        .ConfigureAwait(false))
                    {
                        Logger.GetInstance(typeof(SteamManager)).Error(
                            "Can not update cached header image URI",
                            "GetHeaderImageUriFromStoreAsync"
                        );
                    }
                    return;
                });
            }
            // This returns the URI that was read before the refresh. A newly fetched value only
            // shows up on the next call.
            return lastHeaderImageUri;
        }

        /// <summary>
        /// Gives an empty list, never null, on non-Windows platforms and whenever the Windows
        /// helper finds no install.
        /// </summary>
        public static async Task<List<SteamInfo>> GetRuntimeListAsync()
        {
            List<SteamInfo> result = null;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                result = await Windows.GetRuntimeListInPlatformAsync().ConfigureAwait(false);
            }

            return result ?? (new List<SteamInfo>());
        }

        /// <summary>
        /// Reads the manifest line by line, and the first line that yields a non-blank version
        /// wins. A missing file gives null, and an I/O error is logged and also gives null.
        /// </summary>
        private static async Task<string> ParsePackageVersionAsync(FileInfo filePath)
        {
            if (filePath == null || !filePath.Exists)
            {
                return null;
            }

            try
            {
                using (StreamReader streamReader = File.OpenText(filePath.FullName))
                {
                    string line;
                    while ((line = await streamReader.ReadLineAsync().ConfigureAwait(false)) != null)
                    {
                        var version = ParsePackageVersionLine(line);
                        if (!string.IsNullOrWhiteSpace(version))
                        {
                            return version;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(SteamManager)).Error(
                    "Can not parse Steam package version in async: " + ex.Message,
                    "ParsePackageVersionAsync"
                );
            }

            return null;
        }

        /// <summary>
        /// The timestamp and the URI are written together and committed once, so the two keys are
        /// updated as a pair. A null URI returns false before anything is loaded, so a failed fetch
        /// leaves any existing entry unchanged.
        /// </summary>
        private static async Task<bool> SetHeaderImageUriToPreferencesAsync(string appId, Uri data)
        {
            if (string.IsNullOrWhiteSpace(appId) || data == null)
            {
                return false;
            }

            var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                .LoadPreferencesAsync(Label).ConfigureAwait(false);

            // The result is CommitAsync's own success flag. That flag is what makes the callers
            // log "Can not save" or "Can not update".
            return await preferences
                .Put(GetHeaderTimestampInMilliKey(appId), Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow))
                .Put(GetHeaderDataKey(appId), data.ToString())
                .CommitAsync().ConfigureAwait(false);
        }

        #region Get header image URI from store

        /// <summary>
        /// Joins the configured base endpoint, which defaults to the public store API, with
        /// "?appids=" and the ID. For example, "steam.app.440" gives the default base followed by
        /// "?appids=440". A malformed configured base makes the Uri constructor throw; this is
        /// logged and null is returned.
        /// </summary>
        private static Uri GetAppDetailsUri(string appId)
        {
            // Normalizing again is harmless for callers that already pass digits only: "440"
            // neither starts with the prefix nor fails the digit check, so it comes back
            // unchanged.
            var targetAppId = ParseAppId(appId);
            if (string.IsNullOrWhiteSpace(targetAppId))
            {
                return null;
            }

            try
            {
                return new Uri(Config.GetInstance().Get("BraribexTellemexPlatformDiagnosticsSteamAppDetailsUri", "http://store.steampowered.com/api/appdetails/") + "?appids=" + targetAppId);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(SteamManager)).Error(
                    "Can not create app details URI: " + ex.Message,
                    "GetAppDetailsUri"
                );

            }
            return null;
        }

        private static string GetHeaderDataKey(string appId)
        {
            return appId + KeyInfixHeader + KeySuffixData;
        }

        /// <summary>
        /// Blocking twin of GetHeaderImagePairFromPreferencesAsync, with the same default pair and
        /// the same clamping of negative times.
        /// </summary>
        private static KeyValuePair<long, Uri> GetHeaderImagePairFromPreferences(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new KeyValuePair<long, Uri>();
            }

            Preferences preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                .LoadPreferences(Label);

            var uriData = preferences.ParseString(GetHeaderDataKey(appId));
            if (uriData == null)
            {
                return new KeyValuePair<long, Uri>();
            }

            Uri uri = ParseUri(uriData);
            if (uri == null)
            {
                return new KeyValuePair<long, Uri>();
            }

            long timestampInMilli = preferences.ParseLong(GetHeaderTimestampInMilliKey(appId));
            if (timestampInMilli < 0)
            {
                timestampInMilli = 0;
            }

            return new KeyValuePair<long, Uri>(timestampInMilli, uri);
        }

        /// <summary>
        /// Blocking twin of the async server fetch. HttpWebRequest.GetResponse throws WebException
        /// for error status codes; that lands in the catch block and gives null.
        /// </summary>
        private static Uri GetHeaderImageUriFromServer(string appId)
        {
            Uri url = GetAppDetailsUri(appId);
            if (url == null)
            {
                return null;
            }

            var request = WebRequest.CreateDefault(url) as HttpWebRequest;
            if (request == null)
            {
                Logger.GetInstance(typeof(SteamManager)).Error(
                    "Can not create HTTP request from URI: " + url,
                    "GetHeaderImageUriFromServer"
                );
                return null;
            }

            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            using (var streamReader = new StreamReader(stream, Encoding.UTF8))
                            {
                                string json = streamReader.ReadToEnd();
                                return ParseHeaderImageUri(JsonFactory.GetInstance().GetJsonObject(json), appId);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(SteamManager)).Error(
                    "Can not get response: " + ex.Message,
                    "GetHeaderImageUriFromServer"
                );
            }

            return null;
        }

        /// <summary>
        /// Blocking twin of GetHeaderImageUriFromStoreAsync. On a cache miss the calling thread
        /// waits for the network. On a stale hit only a thread-pool task does the fetch, and the
        /// cached URI is returned at once.
        /// </summary>
        public static Uri GetHeaderImageUriFromStore(string appId)
        {
            var targetAppId = ParseAppId(appId);
            if (string.IsNullOrWhiteSpace(targetAppId))
            {
                return null;
            }

            long lastTimestampInMilli;
            Uri lastHeaderImageUri;

            {
                var header = GetHeaderImagePairFromPreferences(targetAppId);
                lastTimestampInMilli = header.Key;
                lastHeaderImageUri = header.Value;
            }

            if (lastTimestampInMilli <= 0 || lastHeaderImageUri == null)
            {
                var imageUri = GetHeaderImageUriFromServer(targetAppId);
                if (!SetHeaderImageUriToPreferences(targetAppId, imageUri))
                {
                    Logger.GetInstance(typeof(SteamManager)).Error(
                        "Can not save header image URI",
                        "GetHeaderImageUriFromStore"
                    );
                }
                return imageUri;
            }

            var nowInMilli = Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow);
            if (lastTimestampInMilli + GetValidTimeInMilli() < nowInMilli ||
                nowInMilli < lastTimestampInMilli
            )
            {
                // If cached data is too old (more than valid time) or cached timestamp is larger than local timestamp (client has change timestamp), asynchronously update cached data.
                Task.Run(()=>
                {
                    // This runs the blocking fetch and save on a thread-pool thread, so the caller
                    // is not held up. The outcome is only visible through the log and the next
                    // cache read.
                    var imageUri = GetHeaderImageUriFromServer(targetAppId);
                    if (!SetHeaderImageUriToPreferences(targetAppId, imageUri))
                    {
                        Logger.GetInstance(typeof(SteamManager)).Error(
                            "Can not update cached header image URI",
                            "GetHeaderImageUriFromStore"
                        );
                    }
                    return;
                });
            }

            return lastHeaderImageUri;
        }

        /// <summary>
        /// Blocking twin of GetRuntimeListAsync. Like the async version, it returns an empty list
        /// rather than null.
        /// </summary>
        public static List<SteamInfo> GetRuntimeList()
        {
            List<SteamInfo> result = null;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                result = Windows.GetRuntimeListInPlatform();
            }

            return result ?? (new List<SteamInfo>());
        }

        private static string GetHeaderTimestampInMilliKey(string appId)
        {
            return appId + KeyInfixHeader + KeySuffixTimestampInMilli;
        }

        /// <summary>
        /// The validity window is a configured int count of milliseconds, with FeatureFactory's
        /// value as the fallback. An int caps the window at 2,147,483,647 ms, about 24.8 days.
        /// </summary>
        private static int GetValidTimeInMilli()
        {
            return Config.GetInstance()
                .GetInt("BraribexTellemexPlatformDiagnosticsSteamHeaderImageValidTimeInMilli",
                    FeatureFactory.Internal.DiagnosticsSteamHeaderImageValidTimeInMilli);
        }

        /// <summary>
        /// data must not be null, because StartsWith is called on it directly. Only a single
        /// leading prefix is removed, and what remains must be all digits: "steam.app.440" gives
        /// "440", while "steam.app.abc", "" and "440a" are logged and give null.
        /// </summary>
        private static string ParseAppId(string data)
        {
            var appId = data;
            if (appId.StartsWith(AppIdPrefix))
            {
                appId = appId.Substring(AppIdPrefix.Length);
            }

            if (Regex.IsMatch(appId, @"^\d+$"))
            {
                return appId;
            }

            Logger.GetInstance(typeof(SteamManager)).Error(
                "The app ID format is not in expected form: " + data,
                "ParseAppId"
            );

            return null;
        }

        /// <summary>
        /// Walks jsonObject[appId].data.header_image. A missing level at any step yields null
        /// through the null-conditional chain and is logged.
        /// </summary>
        private static Uri ParseHeaderImageUri(JsonObject jsonObject, string appId)
        {
            if (jsonObject == null || string.IsNullOrWhiteSpace(appId))
            {
                return null;
            }

            // {"appId":{"data":{"header_image":"url"},"success":true}}

            var appEntry = jsonObject.ParseJsonObject(appId);
            // The reply's success flag is never read. Only the presence of a non-blank
            // data.header_image decides the result.
            var data = appEntry?.ParseJsonObject("data");
            var headerImage = data?.ParseString("header_image");
            if (string.IsNullOrWhiteSpace(headerImage))
            {
                Logger.GetInstance(typeof(SteamManager)).Error(
                    "Can not parse header image URI: \"" + headerImage + "\" for app id: " + appId,
                    "ParseHeaderImageUri"
                );
                return null;
            }

            try
            {
                // new Uri(string) accepts only absolute URIs. A relative or malformed value
                // throws, is logged, and falls through to null.
                return new Uri(headerImage);
            }
            catch (Exception)
            {
                Logger.GetInstance(typeof(SteamManager)).Error(
                    "Can not validate header image URI: \"" + headerImage + "\"",
                    "ParseHeaderImageUri"
                );
            }
            return null;
        }

        #endregion

        #region Get runtime information

        /// <summary>
        /// Blocking twin of ParsePackageVersionAsync, with the same first-match rule and the same
        /// null results.
        /// </summary>
        private static string ParsePackageVersion(FileInfo filePath)
        {
            if (filePath == null || !filePath.Exists)
            {
                return null;
            }

            try
            {
                using (StreamReader streamReader = File.OpenText(filePath.FullName))
                {
                    string line;
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        var version = ParsePackageVersionLine(line);
                        if (!string.IsNullOrWhiteSpace(version))
                        {
                            return version;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(SteamManager)).Error(
                    "Can not parse Steam package version: " + ex.Message,
                    "ParsePackageVersion"
                );
            }

            return null;
        }

        /// <summary>
        /// Recognizes only a line whose trimmed text starts with the quoted key "version", so a key
        /// like "versions" or an unquoted version key is ignored. It strips one quote on each side
        /// of the remainder. The number then goes through ToInt32 and back to a string by
        /// concatenating an empty string.
        /// </summary>
        private static string ParsePackageVersionLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return null;
            }

            // Leading tabs and spaces are removed here, so an indented manifest line still matches
            // the key check that follows.
            line = line.Trim();

            var version = "\"version\"";
            if (!line.StartsWith(version))
            {
                return null;
            }

            // "version"  "1442296334"

            line = line.Substring(version.Length).Trim();

            var quote = "\"";
            // Each quote is removed independently, so a value quoted on one side only is still
            // handled.
            if (line.StartsWith(quote))
            {
                line = line.Substring(quote.Length);
            }

            if (line.EndsWith("\""))
            {
                line = line.Substring(0, line.Length - "\"".Length);
            }

            return Braribex.Vita.Core.Util.Convert.ToInt32(line) + "";
        }

        /// <summary>
        /// Returns null for blank input and for any string the Uri constructor rejects, including
        /// relative paths, and logs the rejection.
        /// </summary>
        private static Uri ParseUri(string uriData)
        {
            if (string.IsNullOrWhiteSpace(uriData))
            {
                return null;
            }

            Uri result = null;
            try
            {
                result = new Uri(uriData);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(SteamManager)).Error(
                    "Can not parse image URI: " + ex.Message,
                    "ParseUri"
                );
            }

            return result;
        }

        /// <summary>
        /// Parses the file, takes the section under the exact, case-sensitive top-level key
        /// "LibraryFolders", and keeps only entries with integer keys whose string value names an
        /// existing directory. In "LibraryFolders" { "TimeNextStatsReport" "x" "1" "D:\\Lib" },
        /// only "1" is considered.
        /// </summary>
        private static List<DirectoryInfo> ParseVdfFile(FileInfo fileInfo)
        {
            var result = new List<DirectoryInfo>();
            var vdfParser = new VDFSimpleParser();
            // With escapes on, a doubled backslash inside a quoted path is read as a single
            // backslash, which is how Windows paths are written in this file.
            vdfParser.UsesEscapeSequences = true;
            var libraryFolders = KeyValues.FindKey(vdfParser.ParseFile(fileInfo),
                new[] {"LibraryFolders"})?.GetSection();
            if (libraryFolders == null)
            {
                return result;
            }

            foreach (var folder in libraryFolders)
            {
                if (int.TryParse(folder.Key, out _))
                {
                    // An entry whose value is a nested section has no string value.
                    // Directory.Exists returns false for null, so such an entry is skipped.
                    var stringValue = folder.GetStringValue();
                    if (Directory.Exists(stringValue))
                    {
                        result.Add(new DirectoryInfo(stringValue));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Blocking twin of SetHeaderImageUriToPreferencesAsync. It writes both keys in one commit
        /// and refuses a blank ID or a null URI.
        /// </summary>
        private static bool SetHeaderImageUriToPreferences(string appId, Uri data)
        {
            if (string.IsNullOrWhiteSpace(appId) || data == null)
            {
                return false;
            }

            return PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                .LoadPreferences(Label)
                .Put(GetHeaderTimestampInMilliKey(appId), Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow))
                .Put(GetHeaderDataKey(appId), data.ToString())
                .Commit();
        }

        #endregion

        /// <summary>
        /// One node of the parsed VDF tree. Value is either a string, which makes the node a leaf,
        /// or a List&lt;KeyValues&gt;, which makes it a section. The typed getters expose whichever
        /// view ParseValue filled.
        /// </summary>
        internal class KeyValues
        {
            /// <summary>
            /// These are the characters accepted in the leading numeric part of a string value. A
            /// minus sign is handled separately, and only at the very start.
            /// </summary>
            private static readonly string NUMBERS_SET = "0123456789.";
            public string Key { get; set; }

            /// <summary>
            /// Each assignment runs ParseValue. A value that is neither a string nor a
            /// List&lt;KeyValues&gt; is stored without filling any typed view.
            /// </summary>
            public object Value
            {
                set
                {
                    _object = value;
                    ParseValue();
                }
                get
                {
                    return _object;
                }
            }

            /// <summary>
            /// Gives 0 when the string has no numeric prefix, when the prefix does not parse, or
            /// when the value is a section.
            /// </summary>
            public decimal GetNumberValue()
            {
                return _number;
            }
            public string GetStringValue()
            {
                return _string;
            }
            public List<KeyValues> GetSection()
            {
                return _section;
            }

            object _object;
            decimal _number;
            string _string;
            List<KeyValues> _section;

            /// <summary>
            /// Trace: "-12.5abc" stores "-12.5abc" as the string, notes the sign, collects "12.5"
            /// until 'a', and sets the number to -12.5. With "1.2.3" the prefix fails to parse, and
            /// TryParse sets the out value to 0.
            /// </summary>
            private void ParseValue()
            {
                if (_object == null)
                    return;
                
                if (_object is List<KeyValues> sectionValue)
                {
                    _section = sectionValue;
                    return;
                }

                if (!(_object is string stringValue))
                    return;

                String trimmedString = stringValue.Trim();
                _string = trimmedString;
                StringBuilder sbNumberString = new StringBuilder();
                Boolean negative = false;

                if (trimmedString.Length > 0 && trimmedString[0] == '-')
                {
                    negative = true;
                    trimmedString = trimmedString.Substring(1);
                }

                foreach (char ch in trimmedString)
                {
                    if (NUMBERS_SET.IndexOf(ch) == -1)
                        break;

                    sbNumberString.Append(ch);
                }
                if (sbNumberString.Length > 0)
                {
                    if (decimal.TryParse(sbNumberString.ToString(), out _number))
                    {
                        if (negative)
                            _number *= -1;
                    }
                }

                return;
            }

            /// <summary>
            /// Descends level by level. At each level it takes the first node whose key is exactly
            /// equal, then continues into that node's section. It returns the node for the last
            /// key, or null if any level misses. For ["A","B"], it finds A at the top and then B
            /// inside A's section. An empty hierarchy returns null.
            /// </summary>
            public static KeyValues FindKey(IEnumerable<KeyValues> keyValues, IEnumerable<string> keyHierarchy)
            {
                KeyValues ret = null;
                IEnumerable<KeyValues> keyValuesPointer = keyValues;
                foreach (var key in keyHierarchy)
                {
                    // The reset means a miss at a deeper level returns null, not the parent that
                    // matched one level up.
                    ret = null;
                    if(keyValuesPointer == null)
                        break;
                    foreach (var keyValue in keyValuesPointer)
                    {
                        if (keyValue.Key == key)
                        {
                            ret = keyValue;
                            break;
                        }
                    }
                    // If the match is a leaf, its section is null, so the next key stops the walk
                    // at the null check with ret still null.
                    if(ret != null)
                        keyValuesPointer = ret.GetSection();
                }
                return ret;
            }
        }

        /// <summary>
        /// Tokenizes and recursively parses the quoted key/value text format of VDF files. A value
        /// is either a quoted string, a bare word, or a brace-delimited section of further pairs.
        /// </summary>
        internal class VDFSimpleParser
        {
            public VDFSimpleParser()
            {
                UsesEscapeSequences = false;
            }

            /// <summary>
            /// This setting only affects quoted tokens, and it is read when each token starts.
            /// </summary>
            public bool UsesEscapeSequences { set; get; }

            /// <summary>
            /// A quote or a brace is returned alone as a token when it appears outside quotes.
            /// </summary>
            private static readonly string CONTROL_SET = new string(new char[] { CONTROL_QUOTE, CONTROL_L_BRACKET, CONTROL_R_BRACKET });
            private static readonly string WHITESPACE_SET = " " + '\r' + '\n' + '\t';
            /// <summary>
            /// After a backslash, only these characters are recognized, and the character itself is
            /// kept. So \" gives a quote, \\ gives one backslash, and \n gives the letter n.
            /// </summary>
            private static readonly string ESCAPEABLE_SET = "nt\\\"";
            /// <summary>
            /// A bare token ends at whitespace or at a control character. Inside quotes only the
            /// quote ends the token, so spaces and braces stay part of it.
            /// </summary>
            private static readonly string TOKEN_END_SET = WHITESPACE_SET + CONTROL_SET;

            public const char CONTROL_L_BRACKET = '{';
            public const char CONTROL_R_BRACKET = '}';
            public const char CONTROL_QUOTE = '\"';
            public const char COMMENT_START = '/';
            public const char ESCAPE_START = '\\';
            public const char MACRO_START = '#';

            /// <summary>
            /// Reads top-level pairs until the end of the stream and skips null results. A missing
            /// file gives an empty list. An exception is logged, and the pairs parsed before it are
            /// still returned.
            /// </summary>
            public List<KeyValues> ParseFile(FileInfo fi)
            {
                var result = new List<KeyValues>();
                if (fi == null)
                {
                    return result;
                }

                try
                {
                    if (!fi.Exists)
                    {
                        return result;
                    }

                    using (StreamReader streamReader = fi.OpenText())
                    {
                        while (!streamReader.EndOfStream)
                        {
                            KeyValues keyValues = ParseTokens(streamReader);
                            if (keyValues != null)
                            {
                                result.Add(keyValues);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.GetInstance(typeof(SteamManager)).Error(
                        ex.ToString(),
                        "ParseFile"
                    );
                }

                return result;
            }

            /// <summary>
            /// Reads a key, then the next token decides the value. A quote introduces a string, a
            /// left brace starts a section parsed recursively until a null comes back, a right
            /// brace leaves the key valueless, and anything else is a bare value. A brace in key
            /// position returns null, which is how a section's closing brace ends its parent's
            /// loop.
            /// </summary>
            private KeyValues ParseTokens(StreamReader reader)
            {
                KeyValues ret = null;
                string key = GoToNextToken(reader, false);
                if (string.IsNullOrEmpty(key))
                {
                    return ret;
                }

                switch (key[0])
                {
                    case CONTROL_QUOTE:
                        // The key text is read in quoted mode, and then the closing quote is read
                        // as its own token. An empty key "" is allowed. A missing closing quote at
                        // the end of the file returns null.
                        key = GoToNextToken(reader, true);
                        string closingQuote = GoToNextToken(reader, false);
                        if (string.IsNullOrEmpty(closingQuote)) {
                            return ret;
                        }

                        if (closingQuote[0] != CONTROL_QUOTE) {
                            return ret;
                        }

                        break;
                    case CONTROL_L_BRACKET:
                    case CONTROL_R_BRACKET:
                        return ret;
                }

                ret = new KeyValues();
                ret.Key = key;

                // This token is consumed, not just peeked. Its first character picks the kind of
                // value.
                string peekToken = GoToNextToken(reader, false);
                if (string.IsNullOrEmpty(peekToken))
                    return ret;


                switch (peekToken[0])
                {
                    case CONTROL_QUOTE:
                        peekToken = GoToNextToken(reader, true);
                        string value = GoToNextToken(reader, false);
                        if (string.IsNullOrEmpty(value))
                        {
                            return ret;
                        }
                        if (value[0] != CONTROL_QUOTE)
                        {
                            return ret;
                        }

                        // The string is assigned only after its closing quote is confirmed.
                        // Otherwise the key is returned with no value.
                        ret.Value = peekToken;
                        break;
                    case CONTROL_L_BRACKET:
                        List<KeyValues> section = new List<KeyValues>();
                        // The loop ends when the nested call returns null. That is normally at the
                        // closing brace, but also at the end of the file, so an unclosed section
                        // simply ends there.
                        while (true)
                        {
                            KeyValues newValue = null;
                            newValue = ParseTokens(reader);
                            if (newValue == null)
                                break;
                            section.Add(newValue);
                        }
                        ret.Value = section;
                        break;
                    case CONTROL_R_BRACKET:
                        break;
                    default:
                        // A bare value such as 123 in key 123 is stored as the string "123", and
                        // ParseValue also derives the number 123 from it.
                        ret.Value = peekToken;
                        break;
                }

                return ret;
            }

            /// <summary>
            /// Returns one token. Outside quotes, control characters come back alone and are
            /// consumed. The end of input gives an empty string. A quoted token reads up to its
            /// closing quote, so an empty one is an empty string; that quote is left unread, so the
            /// caller reads it next as its own token.
            /// </summary>
            private string GoToNextToken(StreamReader text, bool isQuoted)
            {
                StringBuilder token = new StringBuilder();

                // Escapes are honoured only inside quotes and only when the parser enables them.
                bool checkForEscapables = isQuoted && UsesEscapeSequences;

                int cur;
                // Outside quotes, skips whitespace. A slash drops the rest of the line as a
                // comment, so a lone slash also starts a comment.
                while ((cur = text.Peek()) != -1 && !isQuoted)
                {
                    if (WHITESPACE_SET.IndexOf((char)cur) != -1)
                        text.Read();
                    else if (cur == COMMENT_START)
                        text.ReadLine();
                    else
                        break;
                }

                // In quoted mode, the loop condition's first operand has already assigned cur
                // before !isQuoted stopped the loop, so cur holds the next character here in both
                // modes.
                if (cur == -1)
                    return string.Empty;
                else if (!isQuoted && CONTROL_SET.IndexOf((char)cur) != -1)
                {
                    text.Read();
                    return ((char)cur).ToString();
                }

                do
                {
                    // For example, a bare "abc{" returns "abc" and leaves the brace for the next
                    // call. A slash does not end a bare token, so a//b stays one token.
                    if (TOKEN_END_SET.IndexOf((char)cur) != -1)
                        if (!isQuoted || cur == CONTROL_QUOTE)
                            break;

                    text.Read();

                    // A backslash followed by any other character is kept as a backslash, and the
                    // following character is then read normally on the next pass.
                    if (checkForEscapables && cur == ESCAPE_START)
                    {
                        int escapedSym = text.Peek();
                        if (escapedSym != -1 && ESCAPEABLE_SET.IndexOf((char)escapedSym) != -1)
                        {
                            text.Read();
                            token.Append((char)escapedSym);
                        }
                        else
                            token.Append((char)cur);
                    }
                    else
                        token.Append((char)cur);
                    // The end of input also ends the token. An unterminated quoted string returns
                    // what was read, and the caller then finds no closing quote.
                    cur = text.Peek();
                } while (cur != -1);

                return token.ToString();
            }
        }

        /// <summary>
        /// Discovers a Steam install through the registry value
        /// HKLM\SOFTWARE\Valve\Steam\InstallPath. It produces a list with at most one SteamInfo.
        /// </summary>
        internal static class Windows
        {
            /// <summary>
            /// Only the manifest read is awaited. The registry lookup, the file checks and the VDF
            /// parsing run synchronously on the calling thread.
            /// </summary>
            internal static async Task<List<SteamInfo>> GetRuntimeListInPlatformAsync()
            {
                var result = new List<SteamInfo>();

                var runtimePath = GetRuntimePath();
                // Steam.exe must be present for the install to count, but its FileInfo is not
                // kept. A missing path or a missing executable gives an empty list.
                if (GetRuntimeExecutablePath(runtimePath) == null)
                {
                    return result;
                }
                var packageManifestPath = GetRuntimePackageManifestPath(runtimePath);
                var libraryPaths = GetLibraryPaths(runtimePath);
                var runtimeInfo = new SteamInfo
                {
                    InstallPath = runtimePath,
                    PackageVersion = await ParsePackageVersionAsync(packageManifestPath).ConfigureAwait(false),
                    LibraryPaths = libraryPaths
                };

                result.Add(runtimeInfo);

                return result;
            }

            /// <summary>
            /// Returns the executable's FileInfo only when the directory exists and Steam.exe is
            /// inside it; otherwise it returns null.
            /// </summary>
            private static FileInfo GetRuntimeExecutablePath(DirectoryInfo runtimePath)
            {
                if (runtimePath == null || !runtimePath.Exists)
                {
                    return null;
                }

                var executablePath =
                    new FileInfo(Path.Combine(runtimePath.FullName, "Steam.exe"));
                if (!executablePath.Exists)
                {
                    return null;
                }

                return executablePath;
            }

            /// <summary>
            /// Blocking twin of GetRuntimeListInPlatformAsync, built from the same steps in the
            /// same order.
            /// </summary>
            internal static List<SteamInfo> GetRuntimeListInPlatform()
            {
                var result = new List<SteamInfo>();

                var runtimePath = GetRuntimePath();
                if (GetRuntimeExecutablePath(runtimePath) == null)
                {
                    return result;
                }
                var packageManifestPath = GetRuntimePackageManifestPath(runtimePath);
                var libraryPaths = GetLibraryPaths(runtimePath);
                var runtimeInfo = new SteamInfo
                {
                    InstallPath = runtimePath,
                    PackageVersion = ParsePackageVersion(packageManifestPath),
                    LibraryPaths = libraryPaths
                };

                result.Add(runtimeInfo);

                return result;
            }

            /// <summary>
            /// Looks for package\steam_client_win32.manifest under the install directory. A null
            /// result makes the version parser return null, so PackageVersion ends up null.
            /// </summary>
            private static FileInfo GetRuntimePackageManifestPath(DirectoryInfo runtimePath)
            {
                if (runtimePath == null || !runtimePath.Exists)
                {
                    return null;
                }

                var packageManifestPath = new FileInfo(
                    Path.Combine(runtimePath.FullName, "package", "steam_client_win32.manifest")
                );
                if (!packageManifestPath.Exists)
                {
                    return null;
                }

                return packageManifestPath;
            }

            /// <summary>
            /// A value wrapped in one pair of quotes is unwrapped, so "C:\Steam" with quotes
            /// becomes C:\Steam. A path that cannot form a DirectoryInfo is logged. A path that
            /// forms one but does not exist returns null without a log entry.
            /// </summary>
            private static DirectoryInfo GetRuntimePath()
            {
                var path = Braribex.Vita.Core.Util.Registry.GetStringValue(
                    Braribex.Vita.Core.Util.Registry.Hive.LocalMachine,
                    @"SOFTWARE\Valve\Steam",
                    "InstallPath"
                );
                if (string.IsNullOrWhiteSpace(path))
                {
                    return null;
                }
                if (path.StartsWith("\"") && path.EndsWith("\""))
                {
                    path = path.Substring(1, path.Length - 2);
                }

                try
                {
                    var runtimePath = new DirectoryInfo(path);
                    if (runtimePath.Exists)
                    {
                        return runtimePath;
                    }
                }
                catch (Exception)
                {
                    Logger.GetInstance(typeof(SteamManager.Windows)).Error(
                        "Can not get runtime path. original path string: " + path,
                        "GetRuntimePath"
                    );
                }

                return null;
            }

            /// <summary>
            /// The install directory is always the first entry, followed by the folders from
            /// libraryfolders.vdf. Entries are not deduplicated, so a folder listed in both places
            /// appears twice.
            /// </summary>
            private static List<DirectoryInfo> GetLibraryPaths(DirectoryInfo runtimePath)
            {
                if (runtimePath == null || !runtimePath.Exists)
                {
                    return null;
                }

                var result = new List<DirectoryInfo>();
                result.Add(runtimePath);
                var libraryFoldersFile = new FileInfo(
                    Path.Combine(runtimePath.FullName, "steamapps", "libraryfolders.vdf")
               );
                if (libraryFoldersFile.Exists)
                {
                    var folders = ParseVdfFile(libraryFoldersFile);
                    if (folders != null && folders.Count > 0)
                    {
                        result.AddRange(folders);
                    }
                }

                return result;
            }
        }
    }
}
