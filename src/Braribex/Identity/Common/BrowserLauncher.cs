/*
 * Finds the browsers registered on this Windows machine and opens a URL in the first one that
 * starts. Static Launch gets a candidate list from GetInstalledBrowsers, which reads
 * StartMenuInternet entries from the current-user and local-machine hives, adds Edge and Internet
 * Explorer, optionally keeps only white-listed brands, and either moves the user's chosen default
 * browser to the front or appends an explorer.exe fallback. For each candidate, Browser.Launch
 * picks the launcher command for the URL's scheme, puts the quoted URL into the registered
 * arguments, and tries a standard-user process before a plain Process.Start. If every candidate
 * fails, the URL goes to the shell. The static constructor builds the shared DefaultBrowser and
 * EdgeBrowser entries from the explorer.exe path before any of this runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Braribex.Identity.Common.Log;
using Braribex.Identity.Common.Util;
using Microsoft.Win32;


namespace Braribex.Identity.Common {
    /// <summary>
    /// Each browser is described by its registry scheme names (used to tell its brand and to match
    /// the default choice) and by one launcher command per scheme, parsed from the HKCR
    /// shell\open\command value.
    /// </summary>
    internal class BrowserLauncher {
        private static readonly Logger Log = Logger.GetInstance(typeof(BrowserLauncher));
        /// <summary>
        /// One launch candidate. A Browser with null or empty LauncherCommands can never launch,
        /// and Launch returns false for it at once.
        /// </summary>
        internal class Browser {
            public BrowserBrand Brand { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Per-scheme registry class names such as those in SchemeNamesOfKnownBrowsers;
            /// FindDefaultBrowser compares them with the user's UserChoice ProgId, so a null value
            /// means the browser can never be picked as the default.
            /// </summary>
            public Dictionary<Scheme, string> SchemeNames { get; set; }
            /// <summary>
            /// Holds only schemes whose command resolved to an existing executable, so it can have
            /// fewer entries than SchemeNames.
            /// </summary>
            public Dictionary<Scheme, LauncherCommand> LauncherCommands { get; set; }

            /// <summary>
            /// Returns true once a process has been started; false means the caller should try the
            /// next browser. The standard-user attempt comes first, and Process.Start is tried with
            /// the same path and arguments whenever that attempt fails or throws.
            /// </summary>
            public bool Launch(string url) {
                string launcherPath = null;
                string launcherParam = null;
                if (LauncherCommands == null || LauncherCommands.Count <= 0) {
                    return false;
                }
                try {
                    // The returned pair's Value is null only if the lookup gave back a default
                    // pair, which is handled on the next check.
                    KeyValuePair<Scheme, LauncherCommand> launcherCommandPair = FindLauncherCommandPairForUrl(url);
                    LauncherCommand launcherCommand = launcherCommandPair.Value;
                    // An entry without a path cannot be started by either attempt, so there is no
                    // point in reaching the Process.Start fallback.
                    if (launcherCommand == null || string.IsNullOrWhiteSpace(launcherCommand.LauncherPath)) {
                        return false;
                    }
                    launcherPath = launcherCommand.LauncherPath;
                    // The launcherParam computed here is reused by the Process.Start fallback, so
                    // both attempts pass identical arguments.
                    launcherParam = SubstituteLauncherParamWithUrl(launcherCommand.LauncherParam, url);
                    if (ProcessHelper.CreateProcessAsStandardUser(launcherPath, launcherParam)) {
                        return true;
                    }
                    // Marshal.GetLastWin32Error reads the error code saved by the last native call
                    // that set it, so it only describes this failure if nothing else has run in
                    // between; it is logged before the fallback below.
                    var lastError = Marshal.GetLastWin32Error();
                    Win32Exception ex = new Win32Exception(lastError);
                    string message = ex.Message;
                    Log.Info("return code from CreateProcessAsStandardUser(): " + lastError + ": " + message);
                }
                catch (Exception ex) {
                    Log.Warn("Exception occurred while launching browser as standard user", ex);
                }
                // If an exception came before launcherPath was set, FileName is null here;
                // Process.Start then throws, which is logged, and Launch returns false.
                try {
                    Process.Start(
                        new ProcessStartInfo {
                            FileName = launcherPath,
                            Arguments = launcherParam
                        }
                    );
                    return true;
                }
                catch (Exception ex) {
                    Log.Error("Exception occurred while launching browser", ex);
                }
                return false;
            }

            /// <summary>
            /// Chooses the command whose scheme name is a prefix of the URL's scheme, ignoring
            /// case. An empty URL, an unparsable URL (new Uri throws and the error is logged) or a
            /// scheme with no match all fall back to the first dictionary entry.
            /// </summary>
            private KeyValuePair<Scheme, LauncherCommand> FindLauncherCommandPairForUrl(string url) {
                try {
                    if (LauncherCommands == null || LauncherCommands.Count <= 0) {
                        return new KeyValuePair<Scheme, LauncherCommand>();
                    }
                    if (string.IsNullOrEmpty(url)) {
                        return LauncherCommands.First();
                    }
                    // new Uri needs an absolute URI, so a relative or malformed string throws here
                    // and ends up in the catch below.
                    string scheme = new Uri(url).Scheme;
                    foreach (KeyValuePair<Scheme, LauncherCommand> launcherCommand in LauncherCommands) {
                        if (scheme.StartsWith(launcherCommand.Key.ToString(), StringComparison.InvariantCultureIgnoreCase)) {
                            return launcherCommand;
                        }
                    }
                }
                catch (Exception ex) {
                    Log.Error("Exception occurred while finding launcher command", ex);
                }
                // Reached only when LauncherCommands is non-empty, because the empty case already
                // returned, so First() has an element to return.
                return LauncherCommands.First();
            }
        }

        /// <summary>
        /// LauncherPath is an executable path and LauncherParam is the raw argument template from
        /// the registry; it may contain %1 or be null or empty.
        /// </summary>
        internal class LauncherCommand {
            public string LauncherPath { get; set; }
            public string LauncherParam { get; set; }
        }

        internal class BrowserName {
            public const string Firefox = "firefox";
            public const string Chrome = "google chrome";
            public const string Opera = "opera";
            public const string Edge = "edge";
            public const string IE = "ie";
            public const string Qihoo360 = "360";
            public const string UC = "uc";
            public const string QQ = "qq";
        }

        /// <summary>
        /// Known registry class names for each brand and scheme. ResolveBrowserBrandFromSchemeNames
        /// matches them as lower-cased prefixes, and IsEdgeBrowserExists looks up the Edge names as
        /// HKCR keys.
        /// </summary>
        private static Dictionary<BrowserBrand, Dictionary<Scheme, string>> SchemeNamesOfKnownBrowsers =
            new Dictionary<BrowserBrand, Dictionary<Scheme, string>>
            {
                {
                    BrowserBrand.Firefox,
                    new Dictionary<Scheme, string>
                    {
                        { Scheme.Http, "FirefoxURL" },
                        { Scheme.Https, "FirefoxURL" }
                    }
                },
                {
                    BrowserBrand.Chrome,
                    new Dictionary<Scheme, string>
                    {
                        { Scheme.Http, "ChromeHTML" },
                        { Scheme.Https, "ChromeHTML" }
                    }
                },
                {
                    BrowserBrand.Opera,
                    new Dictionary<Scheme, string>
                    {
                        { Scheme.Http, "OperaStable" },
                        { Scheme.Https, "OperaStable" }
                    }
                },
                {
                    BrowserBrand.IE,
                    new Dictionary<Scheme, string>
                    {
                        { Scheme.Http, "IE.HTTP" },
                        { Scheme.Https, "IE.HTTPS" }
                    }
                },
                {
                    BrowserBrand.Edge,
                    new Dictionary<Scheme, string>
                    {
                        { Scheme.Http, "AppXq0fevzme2pys62n3e0fbqa7peapykr8v" },
                        { Scheme.Https, "AppX90nv6nhay5n6a98fnetv7tpk64pp35es" },
                    }
                },
                {
                    BrowserBrand.Qihoo360,
                    new Dictionary<Scheme, string>
                    {
                        { Scheme.Http, "360seURL" },
                        { Scheme.Https, "360seURL" },
                    }
                },
                {
                    BrowserBrand.Qihoo360Chrome,
                    new Dictionary<Scheme, string>
                    {
                        { Scheme.Http, "360ChromeURL" },
                        { Scheme.Https, "360ChromeURL" },
                    }
                },
                {
                    BrowserBrand.QQ,
                    new Dictionary<Scheme, string>
                    {
                        { Scheme.Http, "QQBrowser.Protocol" },
                        { Scheme.Https, "QQBrowser.Protocol" },
                    }
                },
                {
                    BrowserBrand.UC,
                    new Dictionary<Scheme, string>
                    {
                        { Scheme.Http, "UCHTML" },
                        { Scheme.Https, "UCHTML" },
                    }
                }
            };

        internal enum Scheme {
            Http,
            Https
        }

        /// <summary>
        /// Unknown is the enum's zero value, so a Browser created without setting Brand, such as
        /// the empty one GetInternetExplorerBrowser can return, counts as Unknown and is removed by
        /// the white-list filter.
        /// </summary>
        internal enum BrowserBrand {
            Unknown,
            Firefox,
            Chrome,
            Opera,
            Edge,
            IE,
            Qihoo360,
            Qihoo360Chrome,
            UC,
            QQ
        }

        /// <summary>
        /// The fallback that runs explorer.exe with just the quoted URL; it is appended in
        /// GetInstalledBrowsers only when no installed browser matches the user's default choice.
        /// </summary>
        private static Browser DefaultBrowser;

        /// <summary>
        /// Added whenever Edge's scheme keys exist in HKCR; it launches through explorer.exe with
        /// the microsoft-edge: prefix and not through a registered shell command.
        /// </summary>
        private static Browser EdgeBrowser;
        /// <summary>
        /// SubstituteLauncherParamWithUrl also compares against this exact value to build the
        /// argument "microsoft-edge:&lt;url&gt;" in quotes.
        /// </summary>
        private static string EdgeBrowserLaunchParam = "microsoft-edge:";

        /// <summary>
        /// The order of this list sets the order of the filtered browser list: filtering goes
        /// through the brands here one by one, so every Firefox entry comes before every Chrome
        /// entry, and so on. UC, QQ and Unknown are not listed, so they are removed when the filter
        /// applies.
        /// </summary>
        private static List<BrowserBrand> WhiteList = new List<BrowserBrand>()
        {
            BrowserBrand.Firefox,
            BrowserBrand.Chrome,
            BrowserBrand.Opera,
            BrowserBrand.Qihoo360Chrome,
            BrowserBrand.Qihoo360,
            BrowserBrand.Edge,
            BrowserBrand.IE
        };
        /// <summary>
        /// Returns true when a browser process or the shell accepted the URL. An error while
        /// listing browsers leaves an empty list, so control goes straight to the shell attempt.
        /// </summary>
        public static bool Launch(String url)
        {
            List<Browser> browsers = null;

            try
            {
                // The white-list filter applies unless the ForceOpenDefaultBrowser registry value
                // is set to a positive number.
                browsers = GetInstalledBrowsers(IsApplyWhiteListRestriction());
            }
            catch (Exception ex)
            {
                Log.Error("Failed to get installed browsers", ex);
                browsers = new List<Browser>();
            }

            foreach (Browser browser in browsers)
            {
                if (browser.Launch(url))
                {
                    return true;
                }
            }
            // Last resort: with UseShellExecute the URL is opened by whatever handler Windows has
            // registered for it.
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Failed to launch browser", ex);
            }
            return false;
        }

        /// <summary>
        /// Both shared entries use the explorer.exe path; if that path is null, their commands have
        /// no LauncherPath, and Browser.Launch returns false for them without trying to start
        /// anything.
        /// </summary>
        static BrowserLauncher()
        {
        string fileExplorerExecutablePath = GetFileExplorerExecutablePath();
            // No LauncherParam is set, so the argument becomes only the quoted URL; an https URL u
            // becomes explorer.exe "u".
            DefaultBrowser = new Browser
        {
            Brand = BrowserBrand.Unknown,
                Name = "default",
                LauncherCommands =
                    new Dictionary<Scheme, LauncherCommand> {
                        {
                            Scheme.Http,
                            new LauncherCommand {
                                LauncherPath = fileExplorerExecutablePath
                            }
                        },
                        {
                            Scheme.Https,
                            new LauncherCommand {
                                LauncherPath = fileExplorerExecutablePath
                            }
                        }
                    }
};
            // SchemeNames is set here, unlike DefaultBrowser, so FindDefaultBrowser can match Edge
            // against the user's UserChoice ProgId.
            EdgeBrowser = new Browser
        {
            Brand = BrowserBrand.Edge,
                Name = "edge",
                SchemeNames = SchemeNamesOfKnownBrowsers[BrowserBrand.Edge],
                LauncherCommands =
                    new Dictionary<Scheme, LauncherCommand>
                    {
                        {
                            Scheme.Http,
                            new LauncherCommand
                            {
                                LauncherPath = fileExplorerExecutablePath,
                                LauncherParam = EdgeBrowserLaunchParam
                            }
                        },
                        {
                            Scheme.Https,
                            new LauncherCommand
                            {
                                LauncherPath = fileExplorerExecutablePath,
                                LauncherParam = EdgeBrowserLaunchParam
                            } }
                    }
};
        }

        /// <summary>
        /// Builds the ordered list of candidates that Launch tries. The same browser can appear
        /// twice when it is registered in both hives, and the current-user entries come first.
        /// </summary>
        private static List<Browser> GetInstalledBrowsers(bool whiteListOnly) {
            List<Browser> browsers = GetBrowsersFromStartMenuInternet(RegistryHive.CurrentUser);
            browsers.AddRange(GetBrowsersFromStartMenuInternet(RegistryHive.LocalMachine));
            
            // Add Edge and IE browsers
            if (IsEdgeBrowserExists()) {
                // The same shared EdgeBrowser instance is added on every call.
                browsers.Add(EdgeBrowser);
            }
            // Always adds an entry, even an empty Unknown one when IE is missing, too old or
            // unreadable; that entry is removed by the white-list or fails in Browser.Launch.
            browsers.Add(GetInternetExplorerBrowser());

            if (browsers.Count <= 0) {
                Log.Warn("Cannot find any installed browser");
                return new List<Browser> {  };
            }

            // Keep only white-listed browsers
            if (whiteListOnly) {
                // Example: unfiltered [IE, Chrome, Firefox, Unknown] becomes [Firefox, Chrome,
                // IE], following the WhiteList order.
                List<Browser> whiteListBrowsers = new List<Browser>();
                foreach (BrowserBrand brand in WhiteList) {
                    foreach (var browser in browsers) {
                        if (browser.Brand == brand) {
                            whiteListBrowsers.Add(browser);
                        }
                    }
                }
                browsers = whiteListBrowsers;
            }

            // The default is looked for only among the browsers that are left, so a default
            // browser removed by the white list is not found, and DefaultBrowser is appended
            // instead.
            Browser defaultBrowser = FindDefaultBrowser(browsers);
            if (defaultBrowser != null) {
                browsers.MoveItemToHead(defaultBrowser);
            }
            else {
                // The explorer.exe entry goes last, after every listed browser has been tried.
                browsers.Add(DefaultBrowser);
            }

            return browsers;
        }
        /// <summary>
        /// Makes one Browser per subkey name under StartMenuInternet in the given hive; entries
        /// whose scheme or command cannot be read are still added, with Unknown brand or empty
        /// commands.
        /// </summary>
        private static List<Browser> GetBrowsersFromStartMenuInternet(RegistryHive hive)
        {
            List<Browser> browsers = new List<Browser>();
            string[] registeredNames = GetRegisteredKeyNamesFromStartMenuInternet(hive);
            foreach (string registeredKeyName in registeredNames)
            {
                if (string.IsNullOrWhiteSpace(registeredKeyName)) {
                    continue;
                }
                Browser browser = ResolveBrowser(hive, registeredKeyName);
                browsers.Add(browser);
            }
            return browsers;
        }

        /// <summary>
        /// Returns an empty array when the StartMenuInternet key is missing, so a hive with no
        /// registrations adds nothing.
        /// </summary>
        private static string[] GetRegisteredKeyNamesFromStartMenuInternet(RegistryHive hive) {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default)) {
                string key = @"SOFTWARE\Clients\StartMenuInternet";
                using (RegistryKey keyStartMenu = baseKey.OpenSubKey(key, RegistryKeyPermissionCheck.ReadSubTree)) {
                    if (keyStartMenu != null) {
                        return keyStartMenu.GetSubKeyNames();
                    }
                }
            }
            return new string[] { };
        }

        /// <summary>
        /// The registry subkey name becomes the Browser's Name, and the brand is taken from the
        /// scheme names only, not from that name.
        /// </summary>
        private static Browser ResolveBrowser(RegistryHive hive, string registeredKeyName) {
            Dictionary<Scheme, string> schemeNames = GetSchemeNamesFromStartMenuInternet(hive, registeredKeyName);

            BrowserBrand brand = ResolveBrowserBrandFromSchemeNames(schemeNames);
            Dictionary<Scheme, LauncherCommand> launcherCommands = GetLauncherCommandsFromRegistry(schemeNames);

            return new Browser {
                Brand = brand,
                Name = registeredKeyName,
                SchemeNames = schemeNames,
                LauncherCommands = launcherCommands
            };
        }

        /// <summary>
        /// Goes through the known brands in dictionary order and returns the first brand that has a
        /// known name which, lower-cased, is a prefix of the browser's name for the same scheme.
        /// Example: "FirefoxURL-1" lower-cased starts with "firefoxurl", which gives Firefox.
        /// </summary>
        private static BrowserBrand ResolveBrowserBrandFromSchemeNames(Dictionary<Scheme, string> schemeNames) {
            if (schemeNames == null || schemeNames.Count <= 0) {
                return BrowserBrand.Unknown;
            }
            foreach (var knownBrowser in SchemeNamesOfKnownBrowsers) {
                var browserBrand = knownBrowser.Key;
                foreach (var schemeName in knownBrowser.Value) {
                    var scheme = schemeName.Key;
                    if (!schemeNames.ContainsKey(scheme)) {
                        continue;
                    }
                    string schemeNameToLookup = schemeNames[scheme];
                    if (string.IsNullOrWhiteSpace(schemeNameToLookup)) {
                        continue;
                    }
                    // Both sides are lower-cased with the invariant culture so the prefix check
                    // ignores case; StartsWith on the next line is culture-sensitive.
                    schemeNameToLookup = schemeNameToLookup.ToLowerInvariant();
                    string knownBrowserSchemeName = schemeName.Value.ToLowerInvariant();
                    if (schemeNameToLookup.StartsWith(knownBrowserSchemeName)) {
                        return browserBrand;
                    }
                }
            }
            return BrowserBrand.Unknown;
        }

        /// <summary>
        /// Looks in the Windows folder first, then the System folder, and returns the first path
        /// where explorer.exe exists, or null if it is in neither.
        /// </summary>
        private static string GetFileExplorerExecutablePath() {
            string[] paths = {
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                Environment.GetFolderPath(Environment.SpecialFolder.System)
            };
            foreach (var path in paths) {
                string exePath = Path.Combine(path, "explorer.exe");
                if (File.Exists(exePath)) {
                    return exePath;
                }
            }
            return null;
        }

        /// <summary>
        /// Edge counts as present when either of its known class names exists as a key under
        /// HKEY_CLASSES_ROOT; a registry error is logged and treated as absent.
        /// </summary>
        private static bool IsEdgeBrowserExists() {
            try {
                foreach (var schemeNamePair in SchemeNamesOfKnownBrowsers[BrowserBrand.Edge]) {
                    using (RegistryKey keyHkcr = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(schemeNamePair.Value)) {
                        if (keyHkcr != null) {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex) {
                Log.Error("Exception occurred while trying to determine Edge browser's existence", ex);
            }

            return false;
        }

        /// <summary>
        /// Reads IE's URL associations from HKLM and resolves their commands. It returns an empty
        /// Unknown Browser when the first existing executable has a major file version below 9 or
        /// when anything throws.
        /// </summary>
        private static Browser GetInternetExplorerBrowser() {
            Browser browser = new Browser();
            try {
                Dictionary<Scheme, string> supportedSchemePairList = GetRegisteredSchemePairListFromInternetExplorer();
                Dictionary<Scheme, LauncherCommand> launcherCommandPairList =
                    GetLauncherCommandsFromRegistry(supportedSchemePairList);

                // Only the first command whose file exists decides: version 9 or higher stops the
                // loop and builds the IE entry, a lower version returns the empty browser at once.
                foreach (var launcherCommandPair in launcherCommandPairList) {
                    string browserPath = launcherCommandPair.Value.LauncherPath;
                    if (File.Exists(browserPath)) {
                        FileVersionInfo ieVersion =
                            FileVersionInfo.GetVersionInfo(new FileInfo(browserPath).FullName);

                        if (ieVersion.FileMajorPart >= 9)
                        {
                            break;
                        }
                        else
                        {
                            Log.Info("The version of the installed Internet Explorer is not supported, version: " + ieVersion.FileMajorPart);
                            return browser;
                        }
                    }

                }
                // Reached also when no command resolved; the IE entry then has empty
                // LauncherCommands and Browser.Launch returns false for it.
                browser = new Browser {
                    Brand = BrowserBrand.IE,
                    Name = "ie",
                    SchemeNames = supportedSchemePairList,
                    LauncherCommands = launcherCommandPairList
                };

            }
            catch (Exception ex) {
                Log.Error("Exception occurred", ex);
            }
            return browser;
        }

        /// <summary>
        /// Returns only the schemes whose value under IE's Capabilities\UrlAssociations key is a
        /// string; a missing key gives an empty dictionary.
        /// </summary>
        private static Dictionary<Scheme, string> GetRegisteredSchemePairListFromInternetExplorer() {
            Dictionary<Scheme, string> supportedSchemePairList = new Dictionary<Scheme, string>();
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default)) {
                string ieUrlAssociations = @"SOFTWARE\Microsoft\Internet Explorer\Capabilities\UrlAssociations";
                using (RegistryKey keyUrlAssociations =
                    baseKey.OpenSubKey(ieUrlAssociations, RegistryKeyPermissionCheck.ReadSubTree)) {
                    if (keyUrlAssociations == null) {
                        return supportedSchemePairList;
                    }

                    var supportedSchemeList = new[] {
                        Scheme.Http,
                        Scheme.Https
                    };

                    foreach (var scheme in supportedSchemeList) {
                        // The registry value names are the lower-cased enum names, "http" and
                        // "https".
                        string schemeName = scheme.ToString().ToLowerInvariant();
                        // GetValue returns null for a missing value, which keeps the GetValueKind
                        // call, which needs the value to exist, from running for absent names.
                        object value = keyUrlAssociations.GetValue(schemeName);
                        if (value != null &&
                            keyUrlAssociations.GetValueKind(schemeName) == RegistryValueKind.String) {
                            supportedSchemePairList.Add(scheme, value as string);
                        }
                    }
                }
            }
            return supportedSchemePairList;
        }
        
        /// <summary>
        /// Resolves each scheme name to its HKCR open command and keeps only the schemes whose
        /// executable path is non-blank, which means it exists, since GetCommandPairFromHkcr checks
        /// that.
        /// </summary>
        private static Dictionary<Scheme, LauncherCommand> GetLauncherCommandsFromRegistry(Dictionary<Scheme, string> schemeNames) {
            Dictionary<Scheme, LauncherCommand> browserLauncherCommands = new Dictionary<Scheme, LauncherCommand>();
            foreach (var schemeNamePair in schemeNames) {
                KeyValuePair<string, string> pair = GetCommandPairFromHkcr(schemeNamePair.Value);
                if (!string.IsNullOrWhiteSpace(pair.Key)) {
                    var launcherCommand = new LauncherCommand {
                        LauncherPath = pair.Key,
                        LauncherParam = pair.Value
                    };
                    browserLauncherCommands.Add(schemeNamePair.Key, launcherCommand);
                }
            }
            return browserLauncherCommands;
        }

        /// <summary>
        /// Reads the default value of &lt;schemeName&gt;\Shell\open\command in HKCR and splits it
        /// into executable path and arguments. It returns an empty pair (null path) when the key or
        /// value is missing, the value is not a plain string, or the parsed path does not exist on
        /// disk.
        /// </summary>
        private static KeyValuePair<string, string> GetCommandPairFromHkcr(string schemeName) {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default)) {
                var result = new KeyValuePair<string, string>();
                if (baseKey == null || string.IsNullOrWhiteSpace(schemeName)) {
                    return result;
                }
                string key = schemeName + @"\Shell\open\command";
                using (RegistryKey keyCommand = baseKey.OpenSubKey(key, RegistryKeyPermissionCheck.ReadSubTree)) {
                    if (keyCommand == null) {
                        return result;
                    }
                    object value = keyCommand.GetValue(null);
                    if (value == null) {
                        return result;
                    }
                    string launcherCommand = string.Empty;
                    // Only RegistryValueKind.String is used; an expandable or other value type
                    // leaves the command empty, which GetCommandPair turns into a pair with a null
                    // path.
                    if (keyCommand.GetValueKind(null) == RegistryValueKind.String) {
                        launcherCommand = (string)value;
                    }
                    KeyValuePair<string, string> cmdPair = GetCommandPair(launcherCommand);
                    // Makes sure every returned LauncherPath names an existing file; File.Exists
                    // returns false for null and for a path with arguments still attached.
                    if (!File.Exists(cmdPair.Key)) {
                        return result;
                    }
                    return cmdPair;
                }
            }
        }

        /// <summary>
        /// Splits a command line into executable path and argument string. Example:
        /// "\"C:\\Apps\\b.exe\" -url \"%1\"" gives path C:\Apps\b.exe and arguments " -url \"%1\"",
        /// keeping the leading space.
        /// </summary>
        private static KeyValuePair<string, string> GetCommandPair(string launcherCommand) {
            if (string.IsNullOrWhiteSpace(launcherCommand)) {
                return new KeyValuePair<string, string>();
            }

            // A quoted path runs to the next quote; with no closing quote, everything after the
            // opening quote is taken as the path and the arguments are empty.
            if (launcherCommand.StartsWith("\"")) {
                int i = launcherCommand.IndexOf("\"", 1, StringComparison.Ordinal);
                if (i < 0) {
                    return new KeyValuePair<string, string>(launcherCommand.Substring(1), "");
                }
                return new KeyValuePair<string, string>(launcherCommand.Substring(1, i - 1), launcherCommand.Substring(i + 1));
            }

            // An unquoted command is taken whole as the path, so any arguments after it become
            // part of the path and the File.Exists check in the caller then rejects it.
            return new KeyValuePair<string, string>(launcherCommand, "");
        }

        /// <summary>
        /// Reads the http and https string values under the browser's Capabilities\URLAssociations
        /// key in the given hive; a missing key or non-string values give an empty dictionary, with
        /// a warning logged.
        /// </summary>
        private static Dictionary<Scheme, string> GetSchemeNamesFromStartMenuInternet(RegistryHive hive, string registeredKeyName) {
            Dictionary<Scheme, string> schemeNamePair = new Dictionary<Scheme, string>();
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            {
                string key = @"SOFTWARE\Clients\StartMenuInternet\" + registeredKeyName + @"\Capabilities\URLAssociations";
                
                using (RegistryKey keyUrlAssociations =
                    baseKey.OpenSubKey(key, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    if (keyUrlAssociations != null)
                    {
                        var schemeList = new[] {
                            Scheme.Http,
                            Scheme.Https
                        };

                        foreach (var scheme in schemeList)
                        {
                            string schemeName = scheme.ToString().ToLowerInvariant();
                            object value = keyUrlAssociations.GetValue(schemeName);
                            if (value != null &&
                                keyUrlAssociations.GetValueKind(schemeName) == RegistryValueKind.String)
                            {
                                schemeNamePair.Add(scheme, (string)value);
                            }
                        }
                    }

                }
                if (schemeNamePair.Count > 0) {
                    return schemeNamePair;
                }
                Log.Warn("Failed to get scheme for registered key name: " + registeredKeyName);
                return schemeNamePair;
            }
        }

        /// <summary>
        /// Checks http first, then https: reads the user's UserChoice ProgId for the scheme and
        /// returns the first browser in list order whose scheme name for that scheme equals it,
        /// ignoring case. Returns null if neither scheme matches.
        /// </summary>
        private static Browser FindDefaultBrowser(List<Browser> browsers)
        {
            var schemeList = new[] { Scheme.Http, Scheme.Https };
            foreach (var targetScheme in schemeList)
            {
                string schemeName = targetScheme.ToString().ToLowerInvariant();
                string defaultBrowserSchemeName = GetDefaultBrowserSchemeNameFromHkcu(schemeName);

                if (string.IsNullOrWhiteSpace(defaultBrowserSchemeName))
                {
                    continue;
                }

                // An exact case-insensitive match, unlike the prefix match used for brands;
                // browsers without a name for this scheme never match.
                Predicate<Browser> predicate = delegate(Browser browser)
                {
                    return browser.SchemeNames != null &&
                           browser.SchemeNames.ContainsKey(targetScheme) &&
                           !string.IsNullOrWhiteSpace(browser.SchemeNames[targetScheme])
                        ? (browser.SchemeNames[targetScheme].ToLowerInvariant() ==
                            defaultBrowserSchemeName.ToLowerInvariant()
                        )
                        : false;
                };

                var browser = browsers.Find(predicate);
                if (browser != null)
                {
                    return browser;
                }

            }
            return null;
        }

        /// <summary>
        /// Returns true, so the filter applies, when the value is zero or below; the shown code
        /// treats a missing value the same way.
        /// </summary>
        private static bool IsApplyWhiteListRestriction() {
            if (Util.Registry.GetIntValue(Util.Registry.Hive.LocalMachine, @"SOFTWARE\BRARIBEX\Tellemex\WebBrowser",
                    "ForceOpenDefaultBrowser") <= 0) {
                return true; // no key to force open default browser
            }
            return false;   // with key to force open default browser(such as ENT customer)
        }

        /// <summary>
        /// Returns the ProgId string from HKCU's UserChoice key for the scheme, or null when the
        /// key is missing or the value is missing or not a string.
        /// </summary>
        private static string GetDefaultBrowserSchemeNameFromHkcu(string schemeName) {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default)) {
                string key = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\" + schemeName + @"\UserChoice";
                using (RegistryKey keyChoice = baseKey.OpenSubKey(key, RegistryKeyPermissionCheck.ReadSubTree)) {
                    if (keyChoice != null) {
                        try {
                            // GetValueKind throws IOException when ProgId is missing; the catch
                            // logs that and the method returns null.
                            if (keyChoice.GetValueKind("ProgId") == RegistryValueKind.String) {
                                return (string)keyChoice.GetValue("ProgId");
                            }
                        }
                        catch (Exception ex) {
                            Log.Error("failed to get default browser real scheme name for scheme: " + schemeName, ex);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the final argument string by putting in the URL quoted as one argument, with any
        /// embedded double quotes encoded as %22 so they cannot end the quoted argument early.
        /// </summary>
        private static string SubstituteLauncherParamWithUrl(String launcherParam, string url)
        {
            if (url != null)
            {
                // Example: the URL a"b becomes a%22b and then "a%22b" with the surrounding quotes.
                // A null URL is not touched here and becomes just two quotes.
                url = url.Replace("\"", "%22");
            }
            string urlWithQuote = "\"" + url + "\"";
            // No template means the quoted URL is the only argument, as for DefaultBrowser.
            if (String.IsNullOrWhiteSpace(launcherParam))
            {
                return urlWithQuote;
            }

            // The already-quoted "%1" is replaced as a whole so the URL does not end up
            // double-quoted; every occurrence is replaced.
            if (launcherParam.Contains("\"%1\""))
            {
                launcherParam = launcherParam.Replace("\"%1\"", urlWithQuote);
            }
            else if (launcherParam.Contains("%1")) {
                // A bare %1 is replaced with the quoted URL; a template that also had "%1" was
                // already handled by the branch above.
                launcherParam = launcherParam.Replace("%1", urlWithQuote);
            }
            else if (launcherParam == EdgeBrowserLaunchParam) {
                // Edge's "microsoft-edge:" template becomes one quoted argument with the URL
                // directly after the colon; this uses the URL after quote encoding.
                launcherParam = "\"" + EdgeBrowserLaunchParam + url + "\"";
            }
            else
            {
                // A template with no placeholder gets the quoted URL appended as a last,
                // space-separated argument.
                launcherParam += " " + urlWithQuote;
            }

            return launcherParam;
        }
    }
}
