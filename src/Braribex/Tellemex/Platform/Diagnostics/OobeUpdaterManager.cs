/*
 * Queries and runs a locally installed updater executable and syncs application registrations with
 * the VR runtime, on Windows only. Off Windows each public method on the outer class returns an
 * empty string, an empty list, false or UnsupportedPlatform. The nested Windows class reads the
 * install directory and flags from HKLM registry keys and builds at most one OobeUpdaterInfo. It
 * runs Updater.exe hidden, with arguments chosen by the standalone flag, and turns the exit code
 * into a bool. AutoRegister entries from both registry views become manifest add or remove calls,
 * and no state is kept, so each call re-reads the registry.
 */
namespace Braribex.Tellemex.Platform.Diagnostics
{
    using global::System.Collections.Generic;
    using global::System.IO;
    using Braribex.Vita.Core.Crypto;
    using Braribex.Vita.Core.Diagnostics;
    using Braribex.Vita.Core.Json;
    using Braribex.Vita.Core.Log;
    using Braribex.Vita.Core.Runtime;
    using Braribex.Vita.Core.Util;
    using Braribex.Tellemex.Platform.VR.OpenVR;
    using Microsoft.Win32;
    using Registry = Braribex.Vita.Core.Util.Registry;

    internal class OobeUpdaterManager
    {
        /// <summary>
        /// Off Windows this returns an empty string; on Windows it returns the hex MD5 of the
        /// AutoRegister dump, which a caller can compare between calls to notice when any dumped
        /// DWORD or string value under that key has changed.
        /// </summary>
        public static string GetAutoRegisterDigest()
        {
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                return Windows.GetAutoRegisterDigestInPlatform();
            }

            return string.Empty;
        }

        /// <summary>
        /// Never returns null: off Windows the null is replaced with an empty list, and on Windows
        /// the list holds at most one entry because GetRuntimeListInPlatform adds a single item.
        /// </summary>
        public static List<OobeUpdaterInfo> GetRuntimeList()
        {
            List<OobeUpdaterInfo> fetchedOobeUpdaterInfoList = null;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                fetchedOobeUpdaterInfoList = Windows.GetRuntimeListInPlatform();
            }

            return fetchedOobeUpdaterInfoList ?? new List<OobeUpdaterInfo>();
        }

        /// <summary>
        /// Returns true at the first runtime that reports an update and checks no later entries.
        /// Each call re-reads the registry, launches the updater and blocks until it exits.
        /// </summary>
        public static bool IsPackageUpdateAvailable()
        {
            foreach (var oobeUpdaterInfo in GetRuntimeList())
            {
                if (IsPackageUpdateAvailable(oobeUpdaterInfo))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool IsPackageUpdateAvailable(OobeUpdaterInfo oobeUpdaterInfo)
        {
            return Braribex.Vita.Core.Runtime.Platform.IsWindows && Windows.IsPackageUpdateAvailableInPlatform(oobeUpdaterInfo);
        }

        /// <summary>
        /// Same first-match pattern as IsPackageUpdateAvailable, but the updater runs in
        /// download-only mode. Its exit code goes through the same checking parser, so only 0 gives
        /// true.
        /// </summary>
        public static bool IsPackageUpdateDownloaded()
        {
            foreach (var oobeUpdaterInfo in GetRuntimeList())
            {
                if (IsPackageUpdateDownloaded(oobeUpdaterInfo))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool IsPackageUpdateDownloaded(OobeUpdaterInfo oobeUpdaterInfo)
        {
            return Braribex.Vita.Core.Runtime.Platform.IsWindows && Windows.IsPackageUpdateDownloadedInPlatform(oobeUpdaterInfo);
        }

        /// <summary>
        /// Launches nothing: true when a process is running whose name and full executable path
        /// match a listed UpdaterPath.
        /// </summary>
        public static bool IsRuntimeRunning()
        {
            foreach (var oobeUpdaterInfo in GetRuntimeList())
            {
                if (IsRuntimeRunning(oobeUpdaterInfo))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool IsRuntimeRunning(OobeUpdaterInfo oobeUpdaterInfo)
        {
            return Braribex.Vita.Core.Runtime.Platform.IsWindows && Windows.IsRuntimeRunningInPlatform(oobeUpdaterInfo);
        }
        
        /// <summary>
        /// The SteamVR install check comes before the platform check, so a machine with no SteamVR
        /// runtime gets RuntimeNotInstalled and an error log on any platform. Only a non-Windows
        /// caller with at least one runtime gets UnsupportedPlatform.
        /// </summary>
        public static Runtime.ApplicationError UpdateOpenVRRegistration()
        {
            if (SteamVRManager.GetRuntimeList().Count <= 0)
            {
                Logger.GetInstance(typeof(OobeUpdaterManager)).Error("Can not find installed SteamVR runtime", "UpdateOpenVRRegistration");
                return Runtime.ApplicationError.RuntimeNotInstalled;
            }
            
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                return Windows.UpdateOpenVRRegistrationInPlatform();
            }

            return Runtime.ApplicationError.UnsupportedPlatform;
        }

        /// <summary>
        /// Stops at the first runtime whose update run exits with 0. Returns false for an empty
        /// list, or when every run fails or is skipped because the updater is already running.
        /// </summary>
        public static bool UpdatePackages()
        {
            foreach (var oobeUpdaterInfo in GetRuntimeList())
            {
                if (UpdatePackages(oobeUpdaterInfo))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool UpdatePackages(OobeUpdaterInfo oobeUpdaterInfo)
        {
            return Braribex.Vita.Core.Runtime.Platform.IsWindows && Windows.UpdatePackagesInPlatform(oobeUpdaterInfo);
        }

        /// <summary>
        /// One application subkey under AutoRegister, with Name taken from the subkey name.
        /// ManifestPath is set only when ManifesterPath names an existing file, and entries without
        /// it are dropped. AppKey becomes null when the manifest yields no app_key.
        /// </summary>
        public class AutoRegistrationInfo
        {
            public string AppKey { get; set; } = string.Empty;

            public bool AutoLaunch { get; set; }

            public string ManifestVersion { get; set; } = string.Empty;

            public FileInfo ManifestPath { get; set; }

            public string Name { get; set; } = string.Empty;

            public bool ShouldBeRemoved { get; set; }
        }

        /// <summary>
        /// Describes the single updater install found through the registry. InstallVersion comes
        /// from the Updater.exe file properties, and StandaloneSteamVRInstalled picks which
        /// argument set the updater is launched with.
        /// </summary>
        public class OobeUpdaterInfo
        {
            public DirectoryInfo InstallPath { get; set; }

            public string InstallVersion { get; set; }

            public bool StandaloneSteamVRInstalled { get; set; }

            public FileInfo UpdaterPath { get; set; }
        }

        /// <summary>
        /// Does all the registry and process work; its methods do not check the platform
        /// themselves, and the outer class calls them only after its own platform check.
        /// </summary>
        internal class Windows
        {
            /// <summary>
            /// Seed for the exit code passed by ref. It stays unchanged when the updater never
            /// started or Process.Start returned null, and both parsers report it as an error
            /// rather than as an unknown updater code.
            /// </summary>
            private const int DefaultExitCode = -124;

            private const string RegistryKeyAutoRegister = @"SOFTWARE\BraribexVive\AutoRegister";

            private const string RegistryKeyBraribexVive = @"SOFTWARE\BraribexVive";

            private const string RegistryKeyUpdater = @"SOFTWARE\BraribexVive\Updater";

            /// <summary>
            /// The 64-bit view's dump comes first and the 32-bit one is appended before hashing; a
            /// view without the key adds nothing to the string.
            /// </summary>
            internal static string GetAutoRegisterDigestInPlatform()
            {
                string registryString = ReadAllSubKeyValue(RegistryHive.LocalMachine, RegistryKeyAutoRegister, RegistryView.Registry64);
                registryString += ReadAllSubKeyValue(RegistryHive.LocalMachine, RegistryKeyAutoRegister, RegistryView.Registry32);

                return Md5.GetInstance().GenerateInHex(registryString);
            }

            /// <summary>
            /// Entries from the 64-bit view come before those from the 32-bit view. An application
            /// present in both views appears twice and is processed twice by
            /// UpdateOpenVRRegistrationInPlatform.
            /// </summary>
            private static List<AutoRegistrationInfo> GetAutoRegistrationList()
            {
                var fetchedRegistrationList = GetAutoRegistrationList(RegistryView.Registry64);
                fetchedRegistrationList.AddRange(GetAutoRegistrationList(RegistryView.Registry32));

                return fetchedRegistrationList;
            }

            /// <summary>
            /// Fills fields only from values with the expected name and kind: Mani_Version and
            /// ManifesterPath must be strings, and Remove and SetDashboard must be DWORDs equal to
            /// 1. A value with the right name but the wrong kind is ignored without a log.
            /// </summary>
            private static List<AutoRegistrationInfo> GetAutoRegistrationList(RegistryView registryView)
            {
                var fetchedRegistrationList = new List<AutoRegistrationInfo>();

                using (var baseRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
                using (var autoRegisterRegistryKey = baseRegistryKey.OpenSubKey(RegistryKeyAutoRegister))
                {
                    // A view without the AutoRegister key gives an empty list rather than an
                    // error.
                    if (autoRegisterRegistryKey == null)
                    {
                        return fetchedRegistrationList;
                    }

                    var appNameList = autoRegisterRegistryKey.GetSubKeyNames();
                    foreach (var appName in appNameList)
                    {
                        if (string.IsNullOrWhiteSpace(appName))
                        {
                            continue;
                        }

                        var autoRegisterInfo = new AutoRegistrationInfo
                        {
                            Name = appName
                        };

                        using (var appNameRegistryKey = autoRegisterRegistryKey.OpenSubKey(appName))
                        {
                            // A subkey that cannot be opened after enumeration is skipped without
                            // a log.
                            if (appNameRegistryKey == null)
                            {
                                continue;
                            }

                            var valueNameList = appNameRegistryKey.GetValueNames();
                            foreach (var valueName in valueNameList)
                            {
                                if (!string.IsNullOrWhiteSpace(valueName))
                                {
                                    var propertyValue = appNameRegistryKey.GetValue(valueName);
                                    var propertyValueKind = appNameRegistryKey.GetValueKind(valueName);

                                    if ("Mani_Version".Equals(valueName) && propertyValueKind == RegistryValueKind.String)
                                    {
                                        autoRegisterInfo.ManifestVersion = propertyValue as string ?? string.Empty;
                                    }
                                    else if ("ManifesterPath".Equals(valueName) && propertyValueKind == RegistryValueKind.String)
                                    {
                                        var manifestPath = propertyValue as string;
                                        // The file must exist at read time, and the app key is
                                        // parsed from it at once. A manifest that exists but has
                                        // no app_key still gives a registration, with a null
                                        // AppKey.
                                        if (!string.IsNullOrWhiteSpace(manifestPath) && File.Exists(manifestPath))
                                        {
                                            var file = new FileInfo(manifestPath);
                                            autoRegisterInfo.ManifestPath = file;
                                            autoRegisterInfo.AppKey = ParseAppKeyFrom(file);
                                        }
                                    }
                                    else if ("Remove".Equals(valueName) && propertyValueKind == RegistryValueKind.DWord)
                                    {
                                        // Only the value 1 sets the flag; 0 or any other DWORD
                                        // leaves ShouldBeRemoved false.
                                        if ((int)propertyValue == 1)
                                        {
                                            autoRegisterInfo.ShouldBeRemoved = true;
                                        }
                                    }
                                    else if ("SetDashboard".Equals(valueName) && propertyValueKind == RegistryValueKind.DWord && (int)propertyValue == 1)
                                    {
                                        autoRegisterInfo.AutoLaunch = true;
                                    }
                                }
                            }
                        }

                        // Covers both a missing ManifesterPath and one that names a missing file.
                        // Such entries are logged and left out, so every returned entry has a
                        // non-null ManifestPath for the add and remove calls.
                        if (autoRegisterInfo.ManifestPath == null)
                        {
                            Logger.GetInstance(typeof(Windows)).Error("Can not find valid manifest path for " + appName, "GetAutoRegistrationList");
                            continue;
                        }

                        fetchedRegistrationList.Add(autoRegisterInfo);
                    }
                }

                return fetchedRegistrationList;
            }

            /// <summary>
            /// Returns Updater.exe in the install directory, or null when the directory is null or
            /// missing or lacks that file; a null here leaves the runtime list empty.
            /// </summary>
            private static FileInfo GetRuntimeExecutablePath(DirectoryInfo runtimePath)
            {
                if (runtimePath == null || !runtimePath.Exists)
                {
                    return null;
                }

                var updaterExeFile = new FileInfo(Path.Combine(runtimePath.FullName, "Updater.exe"));
                if (!updaterExeFile.Exists)
                {
                    return null;
                }

                return updaterExeFile;
            }

            /// <summary>
            /// Both the AppPath directory and its Updater.exe must exist for an entry to be made.
            /// StandaloneSteamVRInstalled is read now, so later launches use the flag as it was
            /// when the list was built.
            /// </summary>
            internal static List<OobeUpdaterInfo> GetRuntimeListInPlatform()
            {
                var fetchedRuntimeList = new List<OobeUpdaterInfo>();

                var runtimePath = GetRuntimePath();
                var runtimeExecutablePath = GetRuntimeExecutablePath(runtimePath);
                if (runtimeExecutablePath == null)
                {
                    return fetchedRuntimeList;
                }

                var oobeUpdaterInfo = new OobeUpdaterInfo
                {
                    InstallPath = runtimePath,
                    InstallVersion = FilePropertiesInfo.GetPropertiesInfo(runtimeExecutablePath).Version,
                    StandaloneSteamVRInstalled = IsStandaloneSteamVRInstalledViaOobe(),
                    UpdaterPath = runtimeExecutablePath
                };
                fetchedRuntimeList.Add(oobeUpdaterInfo);

                return fetchedRuntimeList;
            }

            /// <summary>
            /// Returns null for an empty value, a directory that does not exist, or a path
            /// DirectoryInfo rejects; only the last case is logged.
            /// </summary>
            private static DirectoryInfo GetRuntimePath()
            {
                var appPath = Registry.GetStringValue(Registry.Hive.LocalMachine, RegistryKeyUpdater, "AppPath");
                if (string.IsNullOrWhiteSpace(appPath))
                {
                    return null;
                }

                // Remove " symbol at the start and end
                if (appPath.StartsWith("\"") && appPath.EndsWith("\""))
                {
                    // For example, a stored value "dir" with both quotes becomes dir, while a
                    // value quoted on one side only is used as is.
                    appPath = appPath.Substring(1, appPath.Length - 2);
                }

                try
                {
                    var fetchedRuntimePath = new DirectoryInfo(appPath);
                    if (fetchedRuntimePath.Exists)
                    {
                        return fetchedRuntimePath;
                    }
                }
                catch (global::System.Exception)
                {
                    Logger.GetInstance(typeof(Windows)).Error("Can not get runtime path. original path string: " + appPath, "GetRuntimePath");
                }

                return null;
            }

            /// <summary>
            /// Returns true only when the updater was launched, ran to completion and exited with
            /// 0. The two argument strings differ only in the download_type value, chosen by
            /// StandaloneSteamVRInstalled. A null info gets the first string, but the launch then
            /// returns false.
            /// </summary>
            internal static bool IsPackageUpdateAvailableInPlatform(OobeUpdaterInfo oobeUpdaterInfo)
            {
                string param = "VIVE_SOFTWARE -NoUI -download_type:0-5 -CheckTask -AUTO";
                if (oobeUpdaterInfo != null && oobeUpdaterInfo.StandaloneSteamVRInstalled)
                {
                    param = "VIVE_SOFTWARE -NoUI -download_type:0-6 -CheckTask -AUTO";
                }

                var exitCode = DefaultExitCode;
                return LaunchUpdaterForResult(oobeUpdaterInfo, param, ref exitCode) && ParseUpdateCheckingExitCode(exitCode);
            }

            /// <summary>
            /// Same flow as the update check, with -DownloadOnly in place of -CheckTask. The exit
            /// code is read by ParseUpdateCheckingExitCode, so 0 gives true and 6 or 15 give false.
            /// </summary>
            internal static bool IsPackageUpdateDownloadedInPlatform(OobeUpdaterInfo oobeUpdaterInfo)
            {
                string param = "VIVE_SOFTWARE -NoUI -download_type:0-5 -DownloadOnly -AUTO";
                if (oobeUpdaterInfo != null && oobeUpdaterInfo.StandaloneSteamVRInstalled)
                {
                    param = "VIVE_SOFTWARE -NoUI -download_type:0-6 -DownloadOnly -AUTO";
                }

                var exitCode = DefaultExitCode;
                return LaunchUpdaterForResult(oobeUpdaterInfo, param, ref exitCode) && ParseUpdateCheckingExitCode(exitCode);
            }
            
            /// <summary>
            /// Finds processes by name first, then confirms each one by comparing its full
            /// executable path with UpdaterPath, so an unrelated program that only shares the name
            /// does not count.
            /// </summary>
            internal static bool IsRuntimeRunningInPlatform(OobeUpdaterInfo oobeUpdaterInfo)
            {
                var oobeUpdaterProcessName = oobeUpdaterInfo?.UpdaterPath.Name;
                if (string.IsNullOrWhiteSpace(oobeUpdaterProcessName))
                {
                    return false;
                }
                
                if (oobeUpdaterProcessName.EndsWith(".exe"))
                {
                    // Process names carry no extension, so Updater.exe becomes Updater before the
                    // lookup.
                    oobeUpdaterProcessName = oobeUpdaterProcessName.Substring(0, oobeUpdaterProcessName.Length - ".exe".Length);
                }
                
                var oobeUpdaterProcessList = global::System.Diagnostics.Process.GetProcessesByName(oobeUpdaterProcessName);
                if (oobeUpdaterProcessList.Length == 0)
                {
                    return false;
                }

                foreach (var oobeUpdaterProcess in oobeUpdaterProcessList)
                {
                    if (oobeUpdaterProcess == null)
                    {
                        continue;
                    }
                    
                    // A process whose path cannot be read is skipped rather than counted as a
                    // match.
                    var oobeUpdaterProcessExecutablePath = ProcessManager.GetProcessPathById(oobeUpdaterProcess.Id);
                    if (string.IsNullOrWhiteSpace(oobeUpdaterProcessExecutablePath))
                    {
                        continue;
                    }

                    var oobeUpdaterProcessExecutablePathFullName = new FileInfo(oobeUpdaterProcessExecutablePath).FullName;
                    if (string.IsNullOrWhiteSpace(oobeUpdaterProcessExecutablePathFullName))
                    {
                        continue;
                    }
                    
                    var oobeUpdaterExecutablePathFullName = oobeUpdaterInfo.UpdaterPath.FullName;
                    if (string.IsNullOrWhiteSpace(oobeUpdaterExecutablePathFullName))
                    {
                        continue;
                    }

                    if (oobeUpdaterExecutablePathFullName.Equals(oobeUpdaterProcessExecutablePathFullName))
                    {
                        return true;
                    }
                }

                return false;
            }

            private static bool IsStandaloneSteamVRInstalledViaOobe()
            {
                // Only the value 1 counts as installed; any other value the helper returns gives
                // false.
                return Registry.GetIntValue(Registry.Hive.LocalMachine, RegistryKeyBraribexVive, "StandaloneSteamVRInstalled") == 1;
            }

            /// <summary>
            /// Returns true once the updater has started and exited, with its exit code written to
            /// exitCode. Returns false without launching when the info or arguments are missing or
            /// a matching updater is already running, and false when starting throws. If
            /// Process.Start returns null, the result is still true but exitCode keeps its seed,
            /// which the parsers then log as an error.
            /// </summary>
            private static bool LaunchUpdaterForResult(OobeUpdaterInfo oobeUpdaterInfo, string param, ref int exitCode)
            {
                if (oobeUpdaterInfo == null)
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(param))
                {
                    Logger.GetInstance(typeof(Windows)).Error("Skip OOBE Updater launching because launching parameter is missing", "LaunchUpdaterForResult");
                    return false;
                }

                // A second updater is not started while one runs, so callers get false here, the
                // same result as "no update" or "not downloaded".
                if (IsRuntimeRunningInPlatform(oobeUpdaterInfo))
                {
                    Logger.GetInstance(typeof(Windows)).Warn("Skip OOBE Updater launching because it is running", "LaunchUpdaterForResult");
                    return false;
                }

                var startInfo = new global::System.Diagnostics.ProcessStartInfo
                {
                    Arguments = param,
                    CreateNoWindow = true,
                    FileName = oobeUpdaterInfo.UpdaterPath.FullName,
                    WindowStyle = global::System.Diagnostics.ProcessWindowStyle.Hidden
                };

                try
                {
                    using (var process = global::System.Diagnostics.Process.Start(startInfo))
                    {
                        if (process != null)
                        {
                            // Blocks with no timeout until the updater exits, so the calling
                            // thread waits for the whole check, download or update.
                            process.WaitForExit();
                            exitCode = process.ExitCode;
                        }
                    }
                }
                catch (global::System.Exception e)
                {
                    Logger.GetInstance(typeof(Windows)).Warn("Can not launch OOBE Updater successfully: " + e.Message, "LaunchUpdaterForResult");
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Reads only the first element of the manifest's applications array, and any missing
            /// or empty step returns null. Exceptions from File.ReadAllText are not caught here and
            /// pass up through GetAutoRegistrationList.
            /// </summary>
            private static string ParseAppKeyFrom(FileInfo file)
            {
                if (file == null || !file.Exists)
                {
                    return null;
                }

                var manifestJsonString = File.ReadAllText(file.FullName);
                if (string.IsNullOrWhiteSpace(manifestJsonString))
                {
                    return null;
                }

                var rootJsonObject = JsonFactory.GetInstance().GetJsonObject(manifestJsonString);
                var applicationJsonArray = rootJsonObject?.ParseJsonArray("applications");
                if (applicationJsonArray == null || applicationJsonArray.Size() <= 0)
                {
                    return null;
                }

                var applicationJsonObject = applicationJsonArray.ParseJsonObject(0);
                if (applicationJsonObject == null)
                {
                    return null;
                }

                var appKey = applicationJsonObject.ParseString("app_key");
                if (string.IsNullOrWhiteSpace(appKey))
                {
                    return null;
                }

                return appKey;
            }

            /// <summary>
            /// Uses the meanings given in the log messages: 0 is the only code that gives true, and
            /// 6, 15 and every other code give false. If the seed DefaultExitCode arrives here, no
            /// exit code was captured, so it is logged as an error rather than as an unknown
            /// status.
            /// </summary>
            private static bool ParseUpdateCheckingExitCode(int exitCode)
            {
                switch (exitCode)
                {
                    case 0:
                        Logger.GetInstance(typeof(Windows)).Info($"Updater exit code: {exitCode}. Update is available.", "ParseUpdateCheckingExitCode");
                        return true;

                    case 6:
                        Logger.GetInstance(typeof(Windows)).Info($"Updater exit code: {exitCode}. Updater is self-updating.", "ParseUpdateCheckingExitCode");
                        return false;

                    case 15:
                        Logger.GetInstance(typeof(Windows)).Info($"Updater exit code: {exitCode}. No update is available.", "ParseUpdateCheckingExitCode");
                        return false;
                }

                if (exitCode != DefaultExitCode)
                {
                    Logger.GetInstance(typeof(Windows)).Info($"Updater exit code: {exitCode}. Unknown update checking status.", "ParseUpdateCheckingExitCode");
                    return false;
                }

                Logger.GetInstance(typeof(Windows)).Error("Updater exit code checking failed. You should not see this.", "ParseUpdateCheckingExitCode");
                return false;
            }

            /// <summary>
            /// Stricter than the checking parser: only 0 is success, and no other code is named.
            /// </summary>
            private static bool ParseUpdatingExitCode(int exitCode)
            {
                if (exitCode == 0)
                {
                    return true;
                }

                if (exitCode != DefaultExitCode)
                {
                    Logger.GetInstance(typeof(Windows)).Info($"Updater exit code: {exitCode}. Unknown updating status.", "ParseUpdatingExitCode");
                    return false;
                }

                Logger.GetInstance(typeof(Windows)).Error("Updater exit code checking failed. You should not see this.", "ParseUpdatingExitCode");
                return false;
            }

            /// <summary>
            /// Depth-first dump in which each subkey's lines come before the parent's own values.
            /// Only DWORD and string values are written, so changing a value of another kind leaves
            /// the digest unchanged. For example, DWORD Remove=1 under AutoRegister\Foo adds
            /// [LocalMachine\SOFTWARE\BraribexVive\AutoRegister\Foo] "Remove":DWord:"1" followed by a
            /// newline.
            /// </summary>
            private static string ReadAllSubKeyValue(RegistryHive hive, string subKeyPath, RegistryView view)
            {
                if (string.IsNullOrEmpty(subKeyPath))
                {
                    return string.Empty;
                }

                var registryString = string.Empty;

                using (var baseRegistryKey = RegistryKey.OpenBaseKey(hive, view))
                using (var subRegistryKey = baseRegistryKey.OpenSubKey(subKeyPath))
                {
                    if (subRegistryKey == null)
                    {
                        return registryString;
                    }

                    var subKeyNameList = subRegistryKey.GetSubKeyNames();
                    foreach (var subKeyName in subKeyNameList)
                    {
                        // Each child path is built by appending a backslash and the subkey name
                        // and is reopened from the base key, so every line header shows the full
                        // path below the hive.
                        registryString += ReadAllSubKeyValue(hive, subKeyPath + "\\" + subKeyName, view);
                    }

                    var valueNameList = subRegistryKey.GetValueNames();
                    foreach (var valueName in valueNameList)
                    {
                        var value = subRegistryKey.GetValue(valueName);
                        var valueKind = subRegistryKey.GetValueKind(valueName);

                        if (valueKind == RegistryValueKind.DWord)
                        {
                            registryString += $"[{hive}\\{subKeyPath}] \"{valueName}\":{valueKind}:\"{(int)value}\"\n";
                        }

                        if (valueKind == RegistryValueKind.String)
                        {
                            registryString += $"[{hive}\\{subKeyPath}] \"{valueName}\":{valueKind}:\"{value as string}\"\n";
                        }
                    }
                }

                return registryString;
            }
            
            /// <summary>
            /// Processes every entry even after a failure. The returned error is the last non-None
            /// one seen: if A fails to add and B then succeeds, A's error comes back, and if B also
            /// fails, B's error replaces it. An empty list returns None.
            /// </summary>
            internal static Runtime.ApplicationError UpdateOpenVRRegistrationInPlatform()
            {
                var autoRegisterList = GetAutoRegistrationList();
                if (autoRegisterList.Count <= 0)
                {
                    return Runtime.ApplicationError.None;
                }

                var returnApplicationError = Runtime.ApplicationError.None;
                foreach (var autoRegister in autoRegisterList)
                {
                    if (autoRegister == null)
                    {
                        continue;
                    }

                    // Removal ignores AutoLaunch, so a removed entry never gets auto-launch set.
                    if (autoRegister.ShouldBeRemoved)
                    {
                        var applicationError = Runtime.RemoveApplicationManifest(autoRegister.ManifestPath);
                        if (applicationError != Runtime.ApplicationError.None)
                        {
                            returnApplicationError = applicationError;
                        }
                    }
                    else
                    {
                        var applicationError = Runtime.AddApplicationManifest(autoRegister.ManifestPath);
                        if (applicationError != Runtime.ApplicationError.None)
                        {
                            returnApplicationError = applicationError;
                            // Auto-launch is set only after the manifest was added, so a failed
                            // add skips it.
                            continue;
                        }

                        if (autoRegister.AutoLaunch)
                        {
                            var appKey = autoRegister.AppKey;
                            // AppKey may be null or blank when the manifest had no app_key. This
                            // is logged but does not change the returned error.
                            if (string.IsNullOrWhiteSpace(appKey))
                            {
                                Logger.GetInstance(typeof(Windows)).Error("Skip auto-launch mode registration due to empty app key", "UpdateOpenVRRegistrationInPlatform");
                                continue;
                            }

                            applicationError = Runtime.SetApplicationAutoLaunch(appKey, true);
                            if (applicationError != Runtime.ApplicationError.None)
                            {
                                returnApplicationError = applicationError;
                            }
                        }
                    }
                }

                return returnApplicationError;
            }

            /// <summary>
            /// Runs the full update without -NoUI or a task flag, and succeeds only when
            /// ParseUpdatingExitCode sees exit code 0. Like the checks, it is skipped and returns
            /// false while the updater is already running.
            /// </summary>
            internal static bool UpdatePackagesInPlatform(OobeUpdaterInfo oobeUpdaterInfo)
            {
                string param = "VIVE_SOFTWARE -download_type:0-5 -AUTO";
                if (oobeUpdaterInfo != null && oobeUpdaterInfo.StandaloneSteamVRInstalled)
                {
                    param = "VIVE_SOFTWARE -download_type:0-6 -AUTO";
                }

                var exitCode = DefaultExitCode;
                return LaunchUpdaterForResult(oobeUpdaterInfo, param, ref exitCode) && ParseUpdatingExitCode(exitCode);
            }
        }
    }
}
