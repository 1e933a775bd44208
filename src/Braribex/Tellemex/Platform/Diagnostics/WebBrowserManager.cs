/*
 * Finds the web browsers registered on a Windows machine by reading the registry, and starts one
 * of them to open a URI. GetRuntimeList asks the nested Windows class, which merges three sources
 * in a fixed order: browsers listed under StartMenuInternet (filtered and sorted by a preference
 * list), a Microsoft Edge entry launched through explorer.exe, and entries from the Internet
 * Explorer URL associations. Each found browser becomes a WebBrowserInfo holding an executable,
 * argument templates and one supported scheme. Launch walks that list in order and stops at the
 * first entry whose scheme matches the URI and whose process starts. The preference list and the
 * display-name table are static state filled once by the Windows static constructor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Braribex.Vita.Core.Diagnostics;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Util;
using Microsoft.Win32;

namespace Braribex.Tellemex.Platform.Diagnostics
{
    internal class WebBrowserManager
    {
        /// <summary>
        /// Returns the merged browser list on Windows and an empty list on any other platform. Any
        /// exception from the registry scan is logged and also yields an empty list, so a failure
        /// in one source discards the results of the others; callers never receive null.
        /// </summary>
        public static List<WebBrowserInfo> GetRuntimeList()
        {
            List<WebBrowserInfo> result = null;

            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                try
                {
                    result = Windows.GetRuntimeListInPlatform();
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(WebBrowserManager)).Error("Can not get runtime list in Windows: " + e, nameof(GetRuntimeList));
                }
            }

            return result ?? new List<WebBrowserInfo>();
        }

        /// <summary>
        /// Tries every discovered browser in list order and returns true on the first one that
        /// starts. Entries whose scheme differs from the URI's are rejected cheaply by the other
        /// overload, so with both http and https registered only the matching half is actually
        /// tried. An empty list, or no entry that starts, gives false.
        /// </summary>
        public static bool Launch(Uri uri)
        {
            var webBrowserInfoList = GetRuntimeList();
            if (webBrowserInfoList.Count <= 0)
            {
                return false;
            }

            foreach (var webBrowserInfo in webBrowserInfoList)
            {
                if (Launch(uri, webBrowserInfo))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Starts one browser for one URI without waiting for it. It returns false for null input,
        /// for a scheme mismatch, or when the process cannot be started (logged); true only means
        /// the start call did not throw.
        /// </summary>
        public static bool Launch(Uri uri, WebBrowserInfo webBrowserInfo)
        {
            if (uri == null || webBrowserInfo == null)
            {
                return false;
            }

            // The enum member name is lowercased and compared to the URI scheme, so Scheme.Https
            // becomes "https" and matches only URIs whose scheme is https; an http URI is refused
            // by an https-only entry.
            var supportedScheme = webBrowserInfo.SupportedScheme.ToString().ToLowerInvariant();

            var uriScheme = uri.Scheme.ToLowerInvariant();

            if (!supportedScheme.Equals(uriScheme))
            {
                return false;
            }

            // Each argument template gets every "%1" replaced by the absolute URI and a leading
            // space. For the templates -new and "%1" the result is ` -new "<absolute uri>"`; the
            // leading space is harmless to the command-line parser.
            StringBuilder stringBuilder = new StringBuilder();
            foreach (var launchParam in webBrowserInfo.LaunchParams)
            {
                stringBuilder.Append(" ").Append(launchParam.Replace("%1", uri.AbsoluteUri));
            }

            var processStartInfo = new ProcessStartInfo
            {
                FileName = webBrowserInfo.LaunchPath.FullName,
                CreateNoWindow = true,
                Arguments = stringBuilder.ToString(),
            };

            try
            {
                // The returned Process is disposed at once; this releases only the handle, the
                // browser keeps running.
                using (Process.Start(processStartInfo))
                {
                    // No waiting for exit
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(WebBrowserManager)).Error("Can not launch uri: \"" + uri + "\" with \"" + webBrowserInfo.DisplayName + "\", " + e.Message, nameof(Launch));
            }

            return false;
        }

        /// <summary>
        /// Describes one way to launch a browser for a single scheme; a browser that handles both
        /// http and https appears as two instances.
        /// </summary>
        public class WebBrowserInfo
        {
            /// <summary>
            /// Argument templates in command-line order, with "%1" as the placeholder for the URI;
            /// quotes taken from the registry are kept inside each element.
            /// </summary>
            public string[] LaunchParams { get; set; }

            public FileInfo LaunchPath { get; set; }

            /// <summary>
            /// Stays "Unknown" unless a registry display name is assigned; the registry readers may
            /// assign an empty string instead.
            /// </summary>
            public string DisplayName { get; set; } = "Unknown";

            public Scheme SupportedScheme { get; set; }

            /// <summary>
            /// Used for ordering and filtering StartMenuInternet entries; derived from DisplayName
            /// by exact lookup.
            /// </summary>
            public BrowserType Type { get; set; }
        }

        /// <summary>
        /// Registry-based discovery for Windows. All members are static and read-only against the
        /// registry, and the two tables below are populated once before first use.
        /// </summary>
        internal static class Windows
        {
            /// <summary>
            /// Preference order for StartMenuInternet browsers; a type missing from this list is
            /// dropped from that source entirely.
            /// </summary>
            private static readonly List<BrowserType> ExternalBrowserTypeOrder = new List<BrowserType>();

            /// <summary>
            /// Maps a registry display name, compared exactly and case-sensitively, to a browser
            /// type.
            /// </summary>
            private static readonly Dictionary<string, BrowserType> DisplayNameWithBrowserType = new Dictionary<string, BrowserType>();

            /// <summary>
            /// Cached file version of the Internet Explorer executable, computed on the first
            /// discovery that finds its path. While it is empty it is recomputed on each call.
            /// </summary>
            private static string _internetExplorerVersion = string.Empty;

            /// <summary>
            /// Runs once, before any member of Windows is first used, so the tables are filled
            /// exactly once and the Add calls cannot hit duplicate keys.
            /// </summary>
            static Windows()
            {
                InitSupportedWebBrowsers();
            }

            /// <summary>
            /// Resolves a file name to an existing file: first relative to the current directory
            /// (or as an absolute path), then in each directory of PATH split on ';', taking the
            /// first directory that contains it. Returns null if PATH is empty or no directory has
            /// the file; an empty PATH segment combines to the bare name, which was already
            /// checked.
            /// </summary>
            private static FileInfo GetFullFilePath(string fileName)
            {
                if (File.Exists(fileName))
                {
                    return new FileInfo(Path.GetFullPath(fileName));
                }

                string pathEnvironmentVariable = Environment.GetEnvironmentVariable("PATH");
                if (string.IsNullOrWhiteSpace(pathEnvironmentVariable))
                {
                    Logger.GetInstance(typeof(WebBrowserManager)).Error("Can not find PATH environment variable", nameof(GetFullFilePath));
                    return null;
                }

                return pathEnvironmentVariable.Split(new[] {';'})
                    .Select(path => Path.Combine(path, fileName))
                    .Where(fullPath => File.Exists(fullPath))
                    .Select(fullPath => new FileInfo(fullPath))
                    .FirstOrDefault();
            }

            /// <summary>
            /// Reads the default value of HKEY_CLASSES_ROOT\&lt;name&gt;\shell\open\command, the
            /// command line Windows uses to open that class. Returns an empty string for a blank
            /// name, a missing key, or a default value that is absent or not a plain string (an
            /// expandable string is ignored too).
            /// </summary>
            private static string GetLaunchCommandFrom(string redirectedSchemeName)
            {
                string launchCommand = string.Empty;

                if (string.IsNullOrWhiteSpace(redirectedSchemeName))
                {
                    return launchCommand;
                }

                using (var currentRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
                {
                    const string subKeyString = @"shell\open\command";
                    var keyValueString = redirectedSchemeName + @"\" + subKeyString;
                    using (var programRegistryKey = currentRegistryKey.OpenSubKey(keyValueString, RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        if (programRegistryKey == null)
                        {
                            return launchCommand;
                        }

                        var subValue = programRegistryKey.GetValue(null);
                        if (subValue != null && programRegistryKey.GetValueKind(null) == RegistryValueKind.String)
                        {
                            launchCommand = programRegistryKey.GetValue(null) as string;
                        }
                    }
                }

                return launchCommand;
            }

            /// <summary>
            /// Turns the first command token into an existing file. Exactly one leading and one
            /// trailing quote are removed, so "\"C:\Apps\b.exe\"" becomes C:\Apps\b.exe. Returns
            /// null for blank input, a file that does not exist (logged) or a path FileInfo rejects
            /// (logged with the exception).
            /// </summary>
            private static FileInfo GetLaunchCommandPathFrom(string stringPath)
            {
                if (string.IsNullOrWhiteSpace(stringPath))
                {
                    return null;
                }

                var pathString = stringPath;
                const string quote = "\"";
                if (pathString.StartsWith(quote))
                {
                    pathString = pathString.Substring(quote.Length);
                }

                if (pathString.EndsWith(quote))
                {
                    pathString = pathString.Substring(0, pathString.Length - quote.Length);
                }

                try
                {
                    var fileInfo = new FileInfo(pathString);
                    if (fileInfo.Exists)
                    {
                        return fileInfo;
                    }

                    Logger.GetInstance(typeof(WebBrowserManager)).Error("Can not find launch command path: " + pathString, nameof(GetLaunchCommandPathFrom));
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(WebBrowserManager)).Error("Can not parse launch command path: " + stringPath + ", " + e, nameof(GetLaunchCommandPathFrom));
                }

                return null;
            }

            /// <summary>
            /// Splits a command line on spaces while keeping quoted runs together, including their
            /// quote characters. For `"C:\Apps\b.exe" -new "%1"` the tokens are `"C:\Apps\b.exe"`,
            /// `-new` and `"%1"`. Runs of spaces collapse, tabs are not separators, and an empty
            /// command gives no tokens.
            /// </summary>
            private static List<string> GetLaunchCommandTokensFrom(string launchCommand)
            {
                List<string> launchCommandTokens = new List<string>();

                StringBuilder stringBuilder = new StringBuilder();
                var isSubString = false;

                // launchCommand must not be null; the registry readers return an empty string
                // rather than null on failure.
                foreach (var commandChar in launchCommand.Trim().ToCharArray())
                {
                    // An opening quote is appended to whatever is already buffered, so `a"b c"`
                    // yields the single token `a"b c"`; a closing quote ends the token immediately
                    // even if no space follows.
                    if (commandChar == '\"')
                    {
                        stringBuilder.Append(commandChar);

                        if (isSubString)
                        {
                            launchCommandTokens.Add(stringBuilder.ToString());
                            stringBuilder.Clear();
                        }

                        isSubString = !isSubString;
                        continue;
                    }

                    if (commandChar == ' ')
                    {
                        if (isSubString)
                        {
                            stringBuilder.Append(commandChar);
                        }
                        else if (stringBuilder.Length > 0)
                        {
                            launchCommandTokens.Add(stringBuilder.ToString());
                            stringBuilder.Clear();
                        }

                        continue;
                    }

                    stringBuilder.Append(commandChar);
                }

                // Flushes the last token; an unterminated quote ends up here, so `"C:\x y` yields
                // one token `"C:\x y`.
                if (stringBuilder.Length > 0)
                {
                    launchCommandTokens.Add(stringBuilder.ToString());
                    stringBuilder.Clear();
                }

                return launchCommandTokens;
            }

            /// <summary>
            /// Collects the browser subkey names under SOFTWARE\Clients\StartMenuInternet, current
            /// user first, then local machine. A name present in both hives is listed twice, and a
            /// hive without the key is skipped.
            /// </summary>
            private static List<string> GetRegisteredKeyNameListFromStartMenuInternet()
            {
                List<string> registeredKeyNameList = new List<string>();

                foreach (var registryHive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
                {
                    using (var programRegistryKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Default))
                    {
                        const string subKeyFullString = @"SOFTWARE\Clients\StartMenuInternet";
                        using (var clientsRegistryKey = programRegistryKey.OpenSubKey(subKeyFullString, RegistryKeyPermissionCheck.ReadSubTree))
                        {
                            if (clientsRegistryKey == null)
                            {
                                continue;
                            }

                            var subKeyNames = clientsRegistryKey.GetSubKeyNames();
                            foreach (var subKeyName in subKeyNames)
                            {
                                if (!string.IsNullOrWhiteSpace(subKeyName))
                                {
                                    registeredKeyNameList.Add(subKeyName);
                                }
                            }
                        }
                    }
                }

                return registeredKeyNameList;
            }

            /// <summary>
            /// Reads the http and https URL associations of Internet Explorer from the local
            /// machine hive only. Each value is a class name that is later looked up under
            /// HKEY_CLASSES_ROOT; non-string or missing values are skipped, so the map holds zero,
            /// one or two entries.
            /// </summary>
            private static Dictionary<Scheme, string> GetRegisteredSchemePairListFromInternetExplorer()
            {
                Dictionary<Scheme, string> registeredSchemeDictionary = new Dictionary<Scheme, string>();

                using (var currentRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                {
                    const string subKeyFullString = @"SOFTWARE\Microsoft\Internet Explorer\Capabilities\UrlAssociations";
                    using (var clientsRegistryKey = currentRegistryKey.OpenSubKey(subKeyFullString, RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        if (clientsRegistryKey == null)
                        {
                            return registeredSchemeDictionary;
                        }

                        foreach (var scheme in new[] { Scheme.Http, Scheme.Https })
                        {
                            // Relies on the enum names lowercasing to the registry value names
                            // "http" and "https"; renaming the members would break this lookup.
                            var schemeString = scheme.ToString().ToLowerInvariant();
                            var redirectedScheme = clientsRegistryKey.GetValue(schemeString);
                            if (redirectedScheme == null || clientsRegistryKey.GetValueKind(schemeString) != RegistryValueKind.String)
                            {
                                continue;
                            }

                            registeredSchemeDictionary.Add(scheme, redirectedScheme as string);
                        }
                    }
                }

                return registeredSchemeDictionary;
            }

            /// <summary>
            /// Reads the URL associations of one StartMenuInternet browser, checking the current
            /// user hive before the local machine hive. A scheme already found is skipped, so a
            /// current-user value wins over the machine-wide one and each scheme appears at most
            /// once.
            /// </summary>
            private static Dictionary<Scheme, string> GetRegisteredSchemePairListFromStartMenuInternet(string registeredKeyName)
            {
                Dictionary<Scheme, string> registeredSchemeDictionary = new Dictionary<Scheme, string>();

                if (string.IsNullOrWhiteSpace(registeredKeyName))
                {
                    return registeredSchemeDictionary;
                }

                foreach (var registryHive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
                {
                    using (var currentRegistryKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Default))
                    {
                        const string subKeyFullString = @"SOFTWARE\Clients\StartMenuInternet\";
                        const string subKeyEndString = @"\Capabilities\URLAssociations";
                        var keyValueString = subKeyFullString + registeredKeyName + subKeyEndString;
                        using (var clientRegistryKey = currentRegistryKey.OpenSubKey(keyValueString, RegistryKeyPermissionCheck.ReadSubTree))
                        {
                            if (clientRegistryKey == null)
                            {
                                continue;
                            }

                            foreach (var scheme in new[] { Scheme.Http, Scheme.Https })
                            {
                                if (registeredSchemeDictionary.ContainsKey(scheme))
                                {
                                    continue;
                                }

                                var schemeString = scheme.ToString().ToLowerInvariant();
                                var redirectedScheme = clientRegistryKey.GetValue(schemeString);
                                if (redirectedScheme == null || clientRegistryKey.GetValueKind(schemeString) != RegistryValueKind.String)
                                {
                                    continue;
                                }

                                registeredSchemeDictionary.Add(scheme, redirectedScheme as string);
                            }
                        }
                    }
                }

                return registeredSchemeDictionary;
            }

            /// <summary>
            /// Finds a human-readable name for a class under HKEY_CLASSES_ROOT: the key's default
            /// string value, otherwise its FriendlyTypeName string. Returns an empty string for a
            /// blank name or a missing key.
            /// </summary>
            private static string GetRedirectedSchemeDisplayNameFrom(string redirectedSchemeName)
            {
                string redirectedSchemeDisplayName = string.Empty;

                if (string.IsNullOrWhiteSpace(redirectedSchemeName))
                {
                    return redirectedSchemeDisplayName;
                }

                using (var currentRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
                {
                    using (var programRegistryKey = currentRegistryKey.OpenSubKey(redirectedSchemeName, RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        if (programRegistryKey == null)
                        {
                            return redirectedSchemeDisplayName;
                        }

                        try
                        {
                            // GetValueKind throws when the value does not exist, so each attempt
                            // is wrapped and only logged as a warning before falling through to
                            // the next source.
                            var defaultValueKind = programRegistryKey.GetValueKind(null);
                            if (defaultValueKind == RegistryValueKind.String)
                            {
                                redirectedSchemeDisplayName = programRegistryKey.GetValue(null) as string;
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.GetInstance(typeof(WebBrowserManager)).Warn("Can not find display name from default string for: " + redirectedSchemeName + ", " + e.Message, nameof(GetRedirectedSchemeDisplayNameFrom));
                        }

                        // A non-blank default value is preferred; FriendlyTypeName is read only
                        // when the default is missing, not a string, or blank.
                        if (!string.IsNullOrWhiteSpace(redirectedSchemeDisplayName))
                        {
                            return redirectedSchemeDisplayName;
                        }

                        try
                        {
                            var friendlyTypeNameValueKind = programRegistryKey.GetValueKind("FriendlyTypeName");
                            if (friendlyTypeNameValueKind == RegistryValueKind.String)
                            {
                                redirectedSchemeDisplayName = programRegistryKey.GetValue("FriendlyTypeName") as string;
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.GetInstance(typeof(WebBrowserManager)).Warn("Can not find display name from FriendlyTypeName string for: " + redirectedSchemeName + ", " + e.Message, nameof(GetRedirectedSchemeDisplayNameFrom));
                        }
                    }
                }

                return redirectedSchemeDisplayName;
            }

            /// <summary>
            /// Builds entries from the Internet Explorer associations: class name, then display
            /// name, then open command, then tokens, with the first token as executable and the
            /// rest as argument templates. Entries whose executable cannot be resolved are skipped.
            /// </summary>
            private static List<WebBrowserInfo> GetRuntimeListFromInternetExplorer()
            {
                List<WebBrowserInfo> runtimeInfoList = new List<WebBrowserInfo>();

                foreach (var registeredSchemePair in GetRegisteredSchemePairListFromInternetExplorer())
                {
                    var redirectedSchemeName = registeredSchemePair.Value;

                    var redirectedSchemeDisplayName = GetRedirectedSchemeDisplayNameFrom(redirectedSchemeName);

                    var launchCommand = GetLaunchCommandFrom(redirectedSchemeName);

                    var launchCommandTokens = GetLaunchCommandTokensFrom(launchCommand);

                    FileInfo launchCommandPath = null;
                    List<string> launchCommandParams = new List<string>();
                    if (launchCommandTokens.Count >= 1)
                    {
                        launchCommandPath = GetLaunchCommandPathFrom(launchCommandTokens[0]);

                        // The list is reused as the parameter list after the executable token is
                        // removed, so no copy is made.
                        launchCommandTokens.RemoveAt(0);
                        launchCommandParams = launchCommandTokens;
                    }
                    else
                    {
                        Logger.GetInstance(typeof(WebBrowserManager)).Error("Can not parse launch command: " + launchCommand, nameof(GetRuntimeListFromInternetExplorer));
                    }

                    if (launchCommandPath != null)
                    {
                        // Only the first resolved executable is inspected; its version then
                        // applies to all later entries and calls.
                        if (string.IsNullOrWhiteSpace(_internetExplorerVersion))
                        {
                            _internetExplorerVersion = FilePropertiesInfo.GetPropertiesInfo(launchCommandPath).Version ?? string.Empty;
                            Logger.GetInstance(typeof(WebBrowserManager)).Warn("Detected Internet Explorer version: " + _internetExplorerVersion, nameof(GetRuntimeListFromInternetExplorer));
                        }

                        // Any version beginning with "8.0" suppresses every Internet Explorer
                        // entry; an empty version passes this check, so entries are still added
                        // when no version is read.
                        if (!_internetExplorerVersion.StartsWith("8.0"))
                        {
                            var webBrowserInfo = new WebBrowserInfo
                            {
                                DisplayName = redirectedSchemeDisplayName,
                                LaunchParams = launchCommandParams.ToArray(),
                                LaunchPath = launchCommandPath,
                                SupportedScheme = registeredSchemePair.Key,
                                Type = GetSupportedBrowserTypeFrom(redirectedSchemeDisplayName),
                            };
                            runtimeInfoList.Add(webBrowserInfo);
                        }
                    }
                }

                return runtimeInfoList;
            }

            /// <summary>
            /// Adds an Edge entry for http and for https when HKEY_CLASSES_ROOT\microsoft-edge
            /// exists and explorer.exe can be located. The URI is handed to explorer.exe as
            /// `"microsoft-edge:&lt;absolute uri&gt;"`, letting the registered protocol handler
            /// start the browser.
            /// </summary>
            private static List<WebBrowserInfo> GetRuntimeListFromMicrosoftEdge()
            {
                List<WebBrowserInfo> runtimeInfoList = new List<WebBrowserInfo>();

                using (var currentRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
                {
                    const string redirectedSchemeName = "microsoft-edge";
                    using (var programRegistryKey = currentRegistryKey.OpenSubKey(redirectedSchemeName, RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        if (programRegistryKey == null)
                        {
                            return runtimeInfoList;
                        }

                        var launchCommandPath = GetFullFilePath("explorer.exe");
                        if (launchCommandPath == null)
                        {
                            return runtimeInfoList;
                        }

                        foreach (var scheme in new[] { Scheme.Http, Scheme.Https })
                        {
                            var webBrowserInfo = new WebBrowserInfo
                            {
                                DisplayName = "Microsoft Edge",
                                LaunchParams = new[] { "\"microsoft-edge:%1\"" },
                                LaunchPath = launchCommandPath,
                                SupportedScheme = scheme,
                                Type = BrowserType.MicrosoftEdge,
                            };

                            runtimeInfoList.Add(webBrowserInfo);
                        }
                    }
                }

                return runtimeInfoList;
            }

            /// <summary>
            /// Builds entries for every StartMenuInternet browser and scheme pair, using the same
            /// parse steps as the Internet Explorer path, and then reorders them by preference.
            /// </summary>
            private static List<WebBrowserInfo> GetRuntimeListFromStartMenuInternet()
            {
                List<WebBrowserInfo> runtimeInfoList = new List<WebBrowserInfo>();

                foreach (var registeredKeyName in GetRegisteredKeyNameListFromStartMenuInternet())
                {
                    foreach (var registeredSchemePair in GetRegisteredSchemePairListFromStartMenuInternet(registeredKeyName))
                    {
                        var redirectedSchemeName = registeredSchemePair.Value;

                        var redirectedSchemeDisplayName = GetRedirectedSchemeDisplayNameFrom(redirectedSchemeName);

                        var launchCommand = GetLaunchCommandFrom(redirectedSchemeName);

                        var launchCommandTokens = GetLaunchCommandTokensFrom(launchCommand);

                        FileInfo launchCommandPath = null;
                        List<string> launchCommandParams = new List<string>();
                        if (launchCommandTokens.Count >= 1)
                        {
                            launchCommandPath = GetLaunchCommandPathFrom(launchCommandTokens[0]);

                            launchCommandTokens.RemoveAt(0);
                            launchCommandParams = launchCommandTokens;
                        }
                        else
                        {
                            Logger.GetInstance(typeof(WebBrowserManager)).Error("Can not parse launch command: " + launchCommand, nameof(GetRuntimeListFromStartMenuInternet));
                        }

                        if (launchCommandPath != null)
                        {
                            var webBrowserInfo = new WebBrowserInfo
                            {
                                DisplayName = redirectedSchemeDisplayName,
                                LaunchParams = launchCommandParams.ToArray(),
                                LaunchPath = launchCommandPath,
                                SupportedScheme = registeredSchemePair.Key,
                                Type = GetSupportedBrowserTypeFrom(redirectedSchemeDisplayName),
                            };
                            runtimeInfoList.Add(webBrowserInfo);
                        }
                    }
                }

                // Keeps only entries whose type appears in ExternalBrowserTypeOrder and groups
                // them in that order, keeping discovery order within a type. Unknown, Internet
                // Explorer and Edge types are dropped here because they are not in the list; Edge
                // and Internet Explorer are added back from their own sources.
                var orderedRuntimeInfoList = new List<WebBrowserInfo>();
                foreach (var browserType in ExternalBrowserTypeOrder)
                {
                    foreach (var runtimeInfo in runtimeInfoList)
                    {
                        if (runtimeInfo.Type == browserType)
                        {
                            orderedRuntimeInfoList.Add(runtimeInfo);
                        }
                    }
                }

                return orderedRuntimeInfoList;
            }

            /// <summary>
            /// Merge order decides launch priority: preferred StartMenuInternet browsers first,
            /// then Edge, then Internet Explorer. Registry or file-system exceptions are not caught
            /// here and surface to GetRuntimeList.
            /// </summary>
            internal static List<WebBrowserInfo> GetRuntimeListInPlatform()
            {
                List<WebBrowserInfo> runtimeInfoList = GetRuntimeListFromStartMenuInternet();

                var remainingList = GetRuntimeListFromMicrosoftEdge();
                runtimeInfoList.AddRange(remainingList);

                remainingList = GetRuntimeListFromInternetExplorer();
                runtimeInfoList.AddRange(remainingList);

                return runtimeInfoList;
            }

            /// <summary>
            /// Exact, case-sensitive lookup; a display name not in the table maps to
            /// BrowserType.Unknown.
            /// </summary>
            private static BrowserType GetSupportedBrowserTypeFrom(string redirectedSchemeDisplayName)
            {
                if (DisplayNameWithBrowserType.ContainsKey(redirectedSchemeDisplayName))
                {
                    return DisplayNameWithBrowserType[redirectedSchemeDisplayName];
                }

                return BrowserType.Unknown;
            }

            /// <summary>
            /// Fills both lookup tables. Dictionary.Add throws on a repeated key, which is why this
            /// must run only once, from the static constructor.
            /// </summary>
            private static void InitSupportedWebBrowsers()
            {
                // The order of these Add calls is the launch preference among StartMenuInternet
                // browsers.
                ExternalBrowserTypeOrder.Add(BrowserType.GoogleChrome);
                ExternalBrowserTypeOrder.Add(BrowserType.MozillaFirefox);
                ExternalBrowserTypeOrder.Add(BrowserType.Opera);
                ExternalBrowserTypeOrder.Add(BrowserType.Qihoo360ExtremeBrowser);
                ExternalBrowserTypeOrder.Add(BrowserType.Qihoo360SafeBrowser);

                // Keys are registry display names matched exactly; the two entries mapping to
                // MicrosoftInternetExplorer cover the http and https classes.
                DisplayNameWithBrowserType.Add("Chrome HTML Document", BrowserType.GoogleChrome);
                DisplayNameWithBrowserType.Add("URL:HyperText Transfer Protocol", BrowserType.MicrosoftInternetExplorer);
                DisplayNameWithBrowserType.Add("URL:HyperText Transfer Protocol with Privacy", BrowserType.MicrosoftInternetExplorer);
                DisplayNameWithBrowserType.Add("Firefox URL", BrowserType.MozillaFirefox);
                DisplayNameWithBrowserType.Add("Opera Web Document", BrowserType.Opera);
                DisplayNameWithBrowserType.Add("360 Chrome HTML Document", BrowserType.Qihoo360ExtremeBrowser);
                DisplayNameWithBrowserType.Add("360 se HTML Document", BrowserType.Qihoo360SafeBrowser);
            }
        }

        /// <summary>
        /// Numeric values are explicit; Unknown is the default for an unmatched display name.
        /// </summary>
        public enum BrowserType
        {
            Unknown = 0,

            GoogleChrome = 1,

            MicrosoftEdge = 2,

            MicrosoftInternetExplorer = 3,

            MozillaFirefox = 4,

            Opera = 5,

            Qihoo360ExtremeBrowser = 6,

            Qihoo360SafeBrowser = 7
        }

        /// <summary>
        /// Member names, lowercased, must equal URI scheme names and the registry value names read
        /// for URL associations.
        /// </summary>
        public enum Scheme
        {
            Unknown = 0,

            Http = 1,

            Https = 2,
        }
    }
}
