/*
 * Finds installed SteamVR runtimes and external drivers on Windows, then launches, checks, stops
 * and registers them. The public members of SteamVRManager test Platform.IsWindows and hand off to
 * the nested Windows class. That class builds the runtime list from two sources, the Steam install
 * folders reported by SteamManager and the runtime paths in the per-user openvrpaths.vrpath file,
 * and merges them by path. The launch, running-check and kill helpers take those SteamVRInfo
 * records and try their executables in an order set by three config flags. Many operations come as
 * a blocking form and an async form that follow the same steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Shell;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Diagnostics
{
    /// <summary>
    /// Holds no state: every member is static, and each call rebuilds the runtime list from disk
    /// and rereads the config flags. A change on disk or in config therefore shows up on the next
    /// call.
    /// </summary>
    internal class SteamVRManager
    {
        /// <summary>
        /// Returns false off Windows without doing anything. On Windows the result is the outcome
        /// of running vrpathreg with "adddriver" for the first runtime that has that tool.
        /// </summary>
        public static async Task<bool> AddExternalDriverAsync(DirectoryInfo driverPath)
        {
            var result = false;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                result = await Windows.AddExternalDriverInPlatformAsync(driverPath).ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// Describes one external driver folder. The list builders create it only for a folder that
        /// exists and whose driver.vrdrivermanifest yields a non-blank "name".
        /// </summary>
        public class SteamVRDriverInfo
        {
            public DirectoryInfo InstallPath { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Never returns null. Off Windows, or when nothing is found, the caller gets an empty
        /// list, so it can iterate the result without a check.
        /// </summary>
        public static async Task<List<SteamVRDriverInfo>> GetExternalDriverListAsync()
        {
            List<SteamVRDriverInfo> result = null;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                result = await Windows.GetExternalDriverListInPlatformAsync().ConfigureAwait(false);
            }

            return result ?? new List<SteamVRDriverInfo>();
        }

        /// <summary>
        /// Describes one SteamVR install. Each FileInfo property is set only if that file existed
        /// when the record was built, so null means the component is missing. Records built by the
        /// Windows helpers always have at least one vrmonitor and one vrserver path.
        /// </summary>
        public class SteamVRInfo
        {
            public DirectoryInfo InstallPath { get; set; }
            public string InstallVersion { get; set; }
            public FileInfo OpenVRAPI32Path { get; set; }
            public FileInfo OpenVRAPI64Path { get; set; }
            public FileInfo VRMonitor32Path { get; set; }
            public FileInfo VRMonitor64Path { get; set; }
            public FileInfo VRPathReg32Path { get; set; }
            public FileInfo VRPathReg64Path { get; set; }
            public FileInfo VRServer32Path { get; set; }
            public FileInfo VRServer64Path { get; set; }
            public FileInfo VRStartUp32Path { get; set; }
            public FileInfo VRStartUp64Path { get; set; }
        }

        /// <summary>
        /// Never returns null. Off Windows the list is empty, and the launch and kill loops below
        /// then do nothing.
        /// </summary>
        public static async Task<List<SteamVRInfo>> GetRuntimeListAsync()
        {
            List<SteamVRInfo> result = null;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                result = await Windows.GetRuntimeListInPlatformAsync().ConfigureAwait(false);
            }

            return result ?? new List<SteamVRInfo>();
        }

        /// <summary>
        /// Picks the primary launch route from config and falls back to the other only when the
        /// first returns false, because || short-circuits. True means a process start was issued,
        /// not that the runtime came up.
        /// </summary>
        public static async Task<bool> LaunchRuntimeAsync()
        {
            if (ShouldLaunchExecutableFirst())
            {
                var viaExecutable = await LaunchRuntimeViaExecutableAsync().ConfigureAwait(false);
                return viaExecutable || LaunchRuntimeViaSteamUri();
            }

            var viaSteamUri = LaunchRuntimeViaSteamUri();
            return viaSteamUri || await LaunchRuntimeViaExecutableAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Tries the runtimes in list order and stops at the first start that succeeds. For
        /// example, with VRMonitor-first on and 32-bit-first off, each runtime tries vrmonitor 64,
        /// vrmonitor 32, vrstartup 64 and vrstartup 32 before the loop moves to the next runtime.
        /// </summary>
        public static async Task<bool> LaunchRuntimeViaExecutableAsync()
        {
            var runtimeList = await GetRuntimeListAsync().ConfigureAwait(false);
            foreach (var runtime in runtimeList)
            {
                // The flag is read from config on every pass, so all runtimes in one call use the
                // order in force at that moment.
                if (ShouldLaunchVRMonitorFirst())
                {
                    if (LaunchRuntimeViaVRMonitor(runtime) || LaunchRuntimeViaVRStartUp(runtime))
                    {
                        return true;
                    }
                }
                else
                {
                    if (LaunchRuntimeViaVRStartUp(runtime) || LaunchRuntimeViaVRMonitor(runtime))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the whole manifest, parses it as JSON and returns its top-level "name" string. It
        /// returns null for a null or missing file, and it logs any read or parse exception and
        /// returns null for it, so callers treat null as "no usable driver here".
        /// </summary>
        private static async Task<string> ParseExternalDriverNameAsync(FileInfo filePath)
        {
            if (filePath == null || !filePath.Exists)
            {
                return null;
            }

            try
            {
                using (var sr = File.OpenText(filePath.FullName))
                {
                    var content = await sr.ReadToEndAsync().ConfigureAwait(false);
                    var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
                    return jsonObject.ParseString("name");
                }
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SteamVRManager))
                    .Error(@"Can not parse external driver name in async: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Only the first line of the file counts as the version. If that line is empty or
        /// whitespace the method returns null, even when later lines hold text. A missing file or a
        /// read error also gives null, and the error is logged.
        /// </summary>
        private static async Task<string> ParseVersionAsync(FileInfo filePath)
        {
            if (filePath == null || !filePath.Exists)
            {
                return null;
            }

            try
            {
                using (var sr = File.OpenText(filePath.FullName))
                {
                    var version = await sr.ReadLineAsync().ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(version))
                    {
                        return version;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SteamVRManager))
                    .Error(@"Can not parse SteamVR version in async: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Same route as the add method but passes "removedriver" to vrpathreg. It is false off
        /// Windows.
        /// </summary>
        public static async Task<bool> RemoveExternalDriverAsync(DirectoryInfo driverPath)
        {
            var result = false;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                result = await Windows.RemoveExternalDriverInPlatformAsync(driverPath).ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// Blocking form of AddExternalDriverAsync, with the same Windows gate and vrpathreg route.
        /// </summary>
        public static bool AddExternalDriver(DirectoryInfo driverPath)
        {
            var result = false;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                result = Windows.AddExternalDriverInPlatform(driverPath);
            }

            return result;
        }

        /// <summary>
        /// Does not check the platform. It only needs the shell to have a "steam" URI scheme whose
        /// command file exists on disk. True means the shell accepted the start; it does not
        /// confirm that the driver was added.
        /// </summary>
        public static bool AddExternalDriverViaSteamUri(string driverAppId)
        {
            var steamCommandPath = UriSchemeManager.GetInstance().GetSystemUriScheme("steam").CommandPath;
            if (!File.Exists(steamCommandPath))
            {
                return false;
            }

            try
            {
                var uri = "steam://rungameid/" + driverAppId;
                Logger.GetInstance(typeof(SteamVRManager))
                    .Info(@"Try to add / launch SteamVR external driver via URI: """ + uri + @"""");
                // The using block releases the Process handle at once, and the launched program
                // keeps running. Process.Start can return null when the shell reuses an existing
                // process, and using on null is allowed in C#.
                using (Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }))
                {
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SteamVRManager))
                    .Error(@"Can not add / launch SteamVR external driver via URI: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Blocking form of GetExternalDriverListAsync. It never returns null.
        /// </summary>
        public static List<SteamVRDriverInfo> GetExternalDriverList()
        {
            List<SteamVRDriverInfo> result = null;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                result = Windows.GetExternalDriverListInPlatform();
            }

            return result ?? new List<SteamVRDriverInfo>();
        }

        /// <summary>
        /// Blocking form of GetRuntimeListAsync, used by the launch, running and kill checks. It is
        /// empty off Windows.
        /// </summary>
        public static List<SteamVRInfo> GetRuntimeList()
        {
            List<SteamVRInfo> result = null;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                result = Windows.GetRuntimeListInPlatform();
            }

            return result ?? new List<SteamVRInfo>();
        }

        /// <summary>
        /// Only the 64-bit launchers consult this, so on a 32-bit OS their attempts return false
        /// and the wrappers fall back to the 32-bit executables.
        /// </summary>
        private static bool IsOn64BitSystem()
        {
            return Braribex.Vita.Core.Runtime.Platform.DetectOsArch() == Braribex.Vita.Core.Runtime.Platform.OsArch.Bit64;
        }

        /// <summary>
        /// True as soon as one runtime has both its vrmonitor and its vrserver names running. The
        /// checks go by process name only, so a process with that name from any install counts. Off
        /// Windows the list is empty and the result is false.
        /// </summary>
        public static bool IsRuntimeRunning()
        {
            var runtimeList = GetRuntimeList();
            foreach (var runtime in runtimeList)
            {
                var vrMonitorRunning = IsVRMonitorRunning(runtime);
                var vrServerRunning = IsVRServerRunning(runtime);
                if (vrMonitorRunning && vrServerRunning)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Off Windows this returns false, so IsRuntimeRunning can never report true there.
        /// </summary>
        private static bool IsVRMonitorRunning(SteamVRInfo steamVrInfo)
        {
            if (!Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                return false;
            }

            return Windows.IsVRMonitorRunningInPlatform(steamVrInfo);
        }

        /// <summary>
        /// Same gate as IsVRMonitorRunning, for the vrserver executable.
        /// </summary>
        private static bool IsVRServerRunning(SteamVRInfo steamVrInfo)
        {
            if (!Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                return false;
            }

            return Windows.IsVRServerRunningInPlatform(steamVrInfo);
        }

        /// <summary>
        /// Stops only vrmonitor processes, one runtime at a time. The result starts true and turns
        /// false if any runtime's kill reports failure. An empty list, which includes every
        /// non-Windows system, returns true. Because matching is by process name, a later runtime
        /// sharing the same name usually finds nothing left to kill.
        /// </summary>
        public static bool KillRuntime()
        {
            var result = true;
            var runtimeList = GetRuntimeList();
            foreach (var runtime in runtimeList)
            {
                if (!KillVRMonitor(runtime))
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Off Windows this returns false, but KillRuntime reaches it only with a non-empty runtime
        /// list, which needs Windows.
        /// </summary>
        private static bool KillVRMonitor(SteamVRInfo steamVrInfo)
        {
            if (!Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                return false;
            }

            return Windows.KillVRMonitorInPlatform(steamVrInfo);
        }

        /// <summary>
        /// Blocking form of LaunchRuntimeAsync, with the same config-driven order and short-circuit
        /// fallback.
        /// </summary>
        public static bool LaunchRuntime()
        {
            if (ShouldLaunchExecutableFirst())
            {
                var viaExecutable = LaunchRuntimeViaExecutable();
                return viaExecutable || LaunchRuntimeViaSteamUri();
            }

            var viaSteamUri = LaunchRuntimeViaSteamUri();
            return viaSteamUri || LaunchRuntimeViaExecutable();
        }

        /// <summary>
        /// Blocking form of LaunchRuntimeViaExecutableAsync. It gives the same per-runtime order
        /// and returns at the first successful start.
        /// </summary>
        public static bool LaunchRuntimeViaExecutable()
        {
            var runtimeList = GetRuntimeList();
            foreach (var runtime in runtimeList)
            {
                if (ShouldLaunchVRMonitorFirst())
                {
                    if (LaunchRuntimeViaVRMonitor(runtime) || LaunchRuntimeViaVRStartUp(runtime))
                    {
                        return true;
                    }
                }
                else
                {
                    if (LaunchRuntimeViaVRStartUp(runtime) || LaunchRuntimeViaVRMonitor(runtime))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Launches the fixed rungameid URI through the shell once the steam scheme's command file
        /// exists. Exceptions from the start are logged and turn into false, so LaunchRuntime can
        /// fall back to the executables.
        /// </summary>
        public static bool LaunchRuntimeViaSteamUri()
        {
            var steamCommandPath = UriSchemeManager.GetInstance().GetSystemUriScheme("steam").CommandPath;
            if (!File.Exists(steamCommandPath))
            {
                return false;
            }

            try
            {
                Logger.GetInstance(typeof(SteamVRManager))
                    .Info(@"Try to launch SteamVR via URI: ""steam://rungameid/250820""");
                using (Process.Start(new ProcessStartInfo("steam://rungameid/250820") { UseShellExecute = true }))
                {
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SteamVRManager))
                    .Error(@"Can not launch SteamVR via URI: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Chooses 32-bit or 64-bit vrmonitor first from config and tries the other only if the
        /// first returns false.
        /// </summary>
        private static bool LaunchRuntimeViaVRMonitor(SteamVRInfo steamVrInfo)
        {
            if (ShouldLaunch32BitProcessFirst())
            {
                var via32 = LaunchRuntimeViaVRMonitor32(steamVrInfo);
                return via32 || LaunchRuntimeViaVRMonitor64(steamVrInfo);
            }
            else
            {
                var via64 = LaunchRuntimeViaVRMonitor64(steamVrInfo);
                return via64 || LaunchRuntimeViaVRMonitor32(steamVrInfo);
            }
        }

        /// <summary>
        /// A null record is handled by ?. and gives false. Unlike the 64-bit path there is no
        /// OS-architecture check. True only means Process.Start did not throw.
        /// </summary>
        private static bool LaunchRuntimeViaVRMonitor32(SteamVRInfo steamVrInfo)
        {
            var vrMonitor32Path = steamVrInfo?.VRMonitor32Path;
            if (vrMonitor32Path != null && vrMonitor32Path.Exists)
            {
                try
                {
                    var runtimeCommandPath = vrMonitor32Path.FullName;
                    Logger.GetInstance(typeof(SteamVRManager))
                        .Info(@"Try to launch SteamVR via executable: """ + runtimeCommandPath + @"""");
                    using (Process.Start(runtimeCommandPath))
                    {
                    }

                    return true;
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(SteamVRManager))
                        .Error(@"Can not launch SteamVR via 32-bit vrmonitor: " + e.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Requires a 64-bit OS as well as an existing vrmonitor file. Otherwise it returns false
        /// without starting anything, which lets the caller try the 32-bit file.
        /// </summary>
        private static bool LaunchRuntimeViaVRMonitor64(SteamVRInfo steamVrInfo)
        {
            if (steamVrInfo == null)
            {
                return false;
            }

            var vrMonitor64Path = steamVrInfo.VRMonitor64Path;
            if (IsOn64BitSystem() && vrMonitor64Path != null && vrMonitor64Path.Exists)
            {
                try
                {
                    var runtimeCommandPath = vrMonitor64Path.FullName;
                    Logger.GetInstance(typeof(SteamVRManager))
                        .Info(@"Try to launch SteamVR via executable: """ + runtimeCommandPath + @"""");
                    using (Process.Start(runtimeCommandPath))
                    {
                    }

                    return true;
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(SteamVRManager))
                        .Error(@"Can not launch SteamVR via 64-bit vrmonitor: " + e.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Same 32/64 ordering as LaunchRuntimeViaVRMonitor, applied to vrstartup, and driven by
        /// the same config flag.
        /// </summary>
        private static bool LaunchRuntimeViaVRStartUp(SteamVRInfo steamVrInfo)
        {
            if (ShouldLaunch32BitProcessFirst())
            {
                var via32 = LaunchRuntimeViaVRStartUp32(steamVrInfo);
                return via32 || LaunchRuntimeViaVRStartUp64(steamVrInfo);
            }
            else
            {
                var via64 = LaunchRuntimeViaVRStartUp64(steamVrInfo);
                return via64 || LaunchRuntimeViaVRStartUp32(steamVrInfo);
            }
        }

        /// <summary>
        /// Mirrors LaunchRuntimeViaVRMonitor32 for vrstartup: there is no architecture check, a
        /// null record gives false, and start exceptions are logged.
        /// </summary>
        private static bool LaunchRuntimeViaVRStartUp32(SteamVRInfo steamVrInfo)
        {
            var vrStartUp32Path = steamVrInfo?.VRStartUp32Path;
            if (vrStartUp32Path != null && vrStartUp32Path.Exists)
            {
                try
                {
                    var runtimeCommandPath = vrStartUp32Path.FullName;
                    Logger.GetInstance(typeof(SteamVRManager))
                        .Info(@"Try to launch SteamVR via executable: """ + runtimeCommandPath + @"""");
                    using (Process.Start(runtimeCommandPath))
                    {
                    }

                    return true;
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(SteamVRManager))
                        .Error(@"Can not launch SteamVR via 32-bit vrstartup: " + e.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Mirrors LaunchRuntimeViaVRMonitor64: it needs a 64-bit OS and an existing vrstartup file
        /// before attempting a start.
        /// </summary>
        private static bool LaunchRuntimeViaVRStartUp64(SteamVRInfo steamVrInfo)
        {
            if (steamVrInfo == null)
            {
                return false;
            }

            var vrStartUp64Path = steamVrInfo.VRStartUp64Path;
            if (IsOn64BitSystem() && vrStartUp64Path != null && vrStartUp64Path.Exists)
            {
                try
                {
                    var runtimeCommandPath = vrStartUp64Path.FullName;
                    Logger.GetInstance(typeof(SteamVRManager))
                        .Info(@"Try to launch SteamVR via executable: """ + runtimeCommandPath + @"""");
                    using (Process.Start(runtimeCommandPath))
                    {
                    }

                    return true;
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(SteamVRManager))
                        .Error(@"Can not launch SteamVR via 64-bit vrstartup: " + e.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Blocking form of ParseExternalDriverNameAsync, with the same null-on-failure rule and
        /// the "name" key.
        /// </summary>
        private static string ParseExternalDriverName(FileInfo filePath)
        {
            if (filePath == null || !filePath.Exists)
            {
                return null;
            }

            try
            {
                using (var sr = File.OpenText(filePath.FullName))
                {
                    var content = sr.ReadToEnd();
                    var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
                    return jsonObject.ParseString("name");
                }
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SteamVRManager))
                    .Error(@"Can not parse external driver name: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Blocking form of ParseVersionAsync. Only the first line is read, and a blank line gives
        /// null.
        /// </summary>
        private static string ParseVersion(FileInfo filePath)
        {
            if (filePath == null || !filePath.Exists)
            {
                return null;
            }

            try
            {
                using (var sr = File.OpenText(filePath.FullName))
                {
                    var version = sr.ReadLine();
                    if (!string.IsNullOrWhiteSpace(version))
                    {
                        return version;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(SteamVRManager))
                    .Error(@"Can not parse SteamVR version: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Blocking form of RemoveExternalDriverAsync. It is false off Windows.
        /// </summary>
        public static bool RemoveExternalDriver(DirectoryInfo driverPath)
        {
            var result = false;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                result = Windows.RemoveExternalDriverInPlatform(driverPath);
            }

            return result;
        }

        /// <summary>
        /// Reads the named config flag, with the default taken from FeatureFactory.Internal when
        /// the key is not set. It is called fresh on every launch attempt.
        /// </summary>
        private static bool ShouldLaunch32BitProcessFirst()
        {
            return Vita.Core.Config.Config.GetInstance().GetBool(
                "BraribexTellemexPlatformDiagnosticsLaunchSteamVR32BitProcessFirst",
                FeatureFactory.Internal.SteamVR32BitProcessLaunchFirst);
        }

        /// <summary>
        /// When true, LaunchRuntime tries the on-disk executables before the Steam URI. When false,
        /// the URI goes first.
        /// </summary>
        private static bool ShouldLaunchExecutableFirst()
        {
            return Vita.Core.Config.Config.GetInstance().GetBool(
                "BraribexTellemexPlatformDiagnosticsLaunchSteamVRExecutableFirst",
                FeatureFactory.Internal.SteamVRExecutableLaunchFirst);
        }

        /// <summary>
        /// When true, each runtime tries vrmonitor before vrstartup. When false, vrstartup goes
        /// first.
        /// </summary>
        private static bool ShouldLaunchVRMonitorFirst()
        {
            return Vita.Core.Config.Config.GetInstance().GetBool(
                "BraribexTellemexPlatformDiagnosticsLaunchSteamVRMonitorFirst",
                FeatureFactory.Internal.SteamVRMonitorLaunchFirst);
        }

        /// <summary>
        /// Windows-only helpers. They do no platform check themselves and rely on the
        /// SteamVRManager wrappers to test IsWindows first.
        /// </summary>
        internal static class Windows
        {
            internal static Task<bool> AddExternalDriverInPlatformAsync(
                DirectoryInfo driverPath)
            {
                // The verb string is passed straight into vrpathreg's argument line ahead of the
                // quoted driver path.
                return ExecuteVrPathRegWithAsync(driverPath, "adddriver");
            }

            /// <summary>
            /// Uses only the first runtime that has a vrpathreg file and returns that single run's
            /// result, even when it is false. An empty runtime list gives false.
            /// </summary>
            private static async Task<bool> ExecuteVrPathRegWithAsync(
                DirectoryInfo driverPath, string parameter)
            {
                var runtimeList = await GetRuntimeListInPlatformAsync().ConfigureAwait(false);
                foreach (var runtime in runtimeList)
                {
                    if (runtime == null)
                    {
                        continue;
                    }

                    // Prefers the 64-bit vrpathreg whenever the file exists. Unlike the launch
                    // helpers, it does not consult the OS architecture.
                    var vrPathReg = runtime.VRPathReg64Path ?? runtime.VRPathReg32Path;
                    if (vrPathReg == null)
                    {
                        continue;
                    }

                    return DoExecuteVrPathRegWith(vrPathReg, driverPath, parameter);
                }

                return false;
            }

            /// <summary>
            /// Reads LocalAppData\openvr\openvrpaths.vrpath and walks its "external_drivers" array
            /// of folder paths. It keeps only folders that exist and whose manifest yields a name.
            /// An exception is logged and the entries collected so far are still returned.
            /// </summary>
            internal static async Task<List<SteamVRDriverInfo>> GetExternalDriverListInPlatformAsync()
            {
                var result = new List<SteamVRDriverInfo>();
                var appDataPath = GetAppDataPath();
                if (appDataPath == null)
                {
                    return result;
                }

                // The path is built relative to the LocalAppData folder, so each Windows user sees
                // their own registered drivers.
                var openVrPathsPath = Path.Combine(appDataPath.FullName, "openvr", "openvrpaths.vrpath");
                if (!File.Exists(openVrPathsPath))
                {
                    return result;
                }

                try
                {
                    using (var sr = File.OpenText(openVrPathsPath))
                    {
                        var json = await sr.ReadToEndAsync().ConfigureAwait(false);
                        var jsonObject = JsonFactory.GetInstance().GetJsonObject(json);
                        var externalDrivers = jsonObject.ParseJsonArray("external_drivers");
                        var size = externalDrivers.Size();
                        for (var i = 0; i < size; ++i)
                        {
                            var externalDriverPathStr = externalDrivers.ParseString(i);
                            if (string.IsNullOrWhiteSpace(externalDriverPathStr))
                            {
                                continue;
                            }

                            // Blank entries and folders that no longer exist are skipped instead
                            // of failing the whole list.
                            var externalDriverPath = new DirectoryInfo(externalDriverPathStr);
                            if (!externalDriverPath.Exists)
                            {
                                continue;
                            }

                            // GetComponentPath returns null when driver.vrdrivermanifest is
                            // missing, and the parser then returns null. Such a folder is dropped
                            // by the name check below.
                            var externalDriver = new SteamVRDriverInfo
                            {
                                Name = await SteamVRManager.ParseExternalDriverNameAsync(
                                    GetComponentPath(externalDriverPath, "driver.vrdrivermanifest")).ConfigureAwait(false),
                                InstallPath = externalDriverPath
                            };
                            if (string.IsNullOrWhiteSpace(externalDriver.Name))
                            {
                                continue;
                            }

                            if (externalDriver.InstallPath == null)
                            {
                                continue;
                            }

                            result.Add(externalDriver);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(SteamVRManager))
                        .Error(@"Can not parse external driver list in async: " + e.Message);
                }

                return result;
            }

            /// <summary>
            /// Maps a Steam install root to its SteamVR folder and records every known component.
            /// It returns null when the folder is missing or when the install lacks all vrmonitor
            /// or all vrserver executables.
            /// </summary>
            private static async Task<SteamVRInfo> GetRuntimeFromAsync(
                DirectoryInfo steamRuntimePath)
            {
                var runtimePath = GetRuntimeRootPathFromSteamPath(steamRuntimePath);
                if (runtimePath == null)
                {
                    return null;
                }

                // Components are looked up under bin\win32 and bin\win64 of the SteamVR folder.
                // InstallVersion may stay null without rejecting the record.
                var runtime = new SteamVRInfo
                {
                    InstallPath = runtimePath,
                    InstallVersion = await SteamVRManager.ParseVersionAsync(GetComponentPath(runtimePath,
                        Path.Combine("bin", "version.txt"))).ConfigureAwait(false),
                    OpenVRAPI32Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win32", "openvr_api.dll")),
                    OpenVRAPI64Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win64", "openvr_api.dll")),
                    VRMonitor32Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win32", "vrmonitor.exe")),
                    VRMonitor64Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win64", "vrmonitor.exe")),
                    VRPathReg32Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win32", "vrpathreg.exe")),
                    VRPathReg64Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win64", "vrpathreg.exe")),
                    VRServer32Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win32", "vrserver.exe")),
                    VRServer64Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win64", "vrserver.exe")),
                    VRStartUp32Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win32", "vrstartup.exe")),
                    VRStartUp64Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win64", "vrstartup.exe"))
                };
                // A runtime needs at least one vrmonitor and at least one vrserver to count. For
                // example, an install with only bin\win64\vrmonitor.exe and bin\win32\vrserver.exe
                // is kept.
                if (runtime.VRMonitor32Path == null && runtime.VRMonitor64Path == null)
                {
                    return null;
                }

                if (runtime.VRServer32Path == null && runtime.VRServer64Path == null)
                {
                    return null;
                }

                return runtime;
            }

            /// <summary>
            /// Each entry of the "runtime" array is used directly as the SteamVR folder, without
            /// the steamapps\common join that the Steam source applies. The same monitor/server
            /// rule filters the entries.
            /// </summary>
            private static async Task<List<SteamVRInfo>> GetRuntimeListFromCurrentOpenVRPathsAsync()
            {
                var result = new List<SteamVRInfo>();
                var appDataPath = GetAppDataPath();
                if (appDataPath == null)
                {
                    return result;
                }

                var openVrPathsPath = Path.Combine(appDataPath.FullName, "openvr", "openvrpaths.vrpath");
                if (!File.Exists(openVrPathsPath))
                {
                    return result;
                }

                try
                {
                    using (var sr = File.OpenText(openVrPathsPath))
                    {
                        var json = await sr.ReadToEndAsync().ConfigureAwait(false);
                        var jsonObject = JsonFactory.GetInstance().GetJsonObject(json);
                        var runtime = jsonObject.ParseJsonArray("runtime");
                        var size = runtime.Size();
                        for (var i = 0; i < size; ++i)
                        {
                            var runtimePathStr = runtime.ParseString(i);
                            if (string.IsNullOrWhiteSpace(runtimePathStr))
                            {
                                continue;
                            }

                            var runtimePath = new DirectoryInfo(runtimePathStr);
                            if (!runtimePath.Exists)
                            {
                                continue;
                            }

                            // Built exactly like GetRuntimeFromAsync, so records from both sources
                            // expose the same component layout.
                            var steamVR = new SteamVRInfo
                            {
                                InstallPath = runtimePath,
                                InstallVersion = await SteamVRManager.ParseVersionAsync(GetComponentPath(runtimePath,
                                    Path.Combine("bin", "version.txt")))
                                    .ConfigureAwait(false),
                                OpenVRAPI32Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win32", "openvr_api.dll")),
                                OpenVRAPI64Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win64", "openvr_api.dll")),
                                VRMonitor32Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win32", "vrmonitor.exe")),
                                VRMonitor64Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win64", "vrmonitor.exe")),
                                VRPathReg32Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win32", "vrpathreg.exe")),
                                VRPathReg64Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win64", "vrpathreg.exe")),
                                VRServer32Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win32", "vrserver.exe")),
                                VRServer64Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win64", "vrserver.exe")),
                                VRStartUp32Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win32", "vrstartup.exe")),
                                VRStartUp64Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win64", "vrstartup.exe"))
                            };
                            if (steamVR.VRMonitor32Path == null && steamVR.VRMonitor64Path == null)
                            {
                                continue;
                            }

                            if (steamVR.VRServer32Path == null && steamVR.VRServer64Path == null)
                            {
                                continue;
                            }

                            result.Add(steamVR);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(SteamVRManager))
                        .Error(@"Can not parse SteamVR package version in async: " + e.Message);
                }

                return result;
            }

            /// <summary>
            /// Asks SteamManager for Steam install roots and keeps each one that maps to a valid
            /// SteamVR folder. Null results are dropped.
            /// </summary>
            private static async Task<List<SteamVRInfo>> GetRuntimeListFromSteamAsync()
            {
                var result = new List<SteamVRInfo>();
                var steamRuntimeList = await SteamManager.GetRuntimeListAsync().ConfigureAwait(false);
                foreach (var steam in steamRuntimeList)
                {
                    var steamVR = await GetRuntimeFromAsync(steam.InstallPath).ConfigureAwait(false);
                    if (steamVR != null)
                    {
                        result.Add(steamVR);
                    }
                }

                return result;
            }

            /// <summary>
            /// Merges the Steam-based list with the openvrpaths list, keeping the first record for
            /// each FullName. Steam records come first, so they win on duplicates. The set uses the
            /// default ordinal comparer, so "C:\X" and "c:\x" count as two runtimes.
            /// </summary>
            internal static async Task<List<SteamVRInfo>> GetRuntimeListInPlatformAsync()
            {
                var runtimeList = await GetRuntimeListFromSteamAsync().ConfigureAwait(false);
                runtimeList.AddRange(await GetRuntimeListFromCurrentOpenVRPathsAsync().ConfigureAwait(false));
                var result = new List<SteamVRInfo>();
                var set = new HashSet<string>();
                foreach (var runtime in runtimeList)
                {
                    // Both sources set InstallPath from a non-null DirectoryInfo, so FullName can
                    // be read without a null check.
                    var path = runtime.InstallPath.FullName;
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        continue;
                    }

                    if (set.Contains(path))
                    {
                        continue;
                    }

                    result.Add(runtime);
                    set.Add(path);
                }

                return result;
            }

            internal static Task<bool> RemoveExternalDriverInPlatformAsync(
                DirectoryInfo driverPath)
            {
                // Same route as AddExternalDriverInPlatformAsync, but passes the "removedriver"
                // verb.
                return ExecuteVrPathRegWithAsync(driverPath, "removedriver");
            }

            internal static bool AddExternalDriverInPlatform(
                DirectoryInfo driverPath)
            {
                // Blocking twin of AddExternalDriverInPlatformAsync, built on the blocking runtime
                // list.
                return ExecuteVrPathRegWith(driverPath, "adddriver");
            }

            /// <summary>
            /// Runs vrpathreg once with the verb and the quoted driver folder. It needs the tool
            /// and the folder to exist and the verb to be non-blank, and returns false otherwise.
            /// True means the process started; it says nothing about its exit code or whether it
            /// finished.
            /// </summary>
            private static bool DoExecuteVrPathRegWith(
                FileInfo vrPathRegPath, DirectoryInfo driverPath, string parameter)
            {
                if (vrPathRegPath == null || !vrPathRegPath.Exists)
                {
                    return false;
                }

                if (driverPath == null || !driverPath.Exists)
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(parameter))
                {
                    return false;
                }

                var psi = new ProcessStartInfo
                {
                    FileName = vrPathRegPath.FullName,
                    Arguments = parameter + " \"" + driverPath.FullName + "\"",
                    CreateNoWindow = true,
                    ErrorDialog = false,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                try
                {
                    using (var process = new Process())
                    {
                        process.StartInfo = psi;
                        process.Start();
                        // Waits up to 5000 ms and ignores whether the tool finished. Leaving the
                        // using block releases the handle but does not end the tool.
                        process.WaitForExit(5000);
                    }

                    return true;
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(SteamVRManager))
                        .Error(@"Can not execute vrpathreg: " + e.Message);
                }

                return false;
            }

            /// <summary>
            /// Blocking twin of ExecuteVrPathRegWithAsync. Only the first runtime with a vrpathreg
            /// file is used, with 64-bit preferred.
            /// </summary>
            private static bool ExecuteVrPathRegWith(
                DirectoryInfo driverPath, string parameter)
            {
                var runtimeList = GetRuntimeListInPlatform();
                foreach (var runtime in runtimeList)
                {
                    if (runtime == null)
                    {
                        continue;
                    }

                    var vrPathReg = runtime.VRPathReg64Path ?? runtime.VRPathReg32Path;
                    if (vrPathReg == null)
                    {
                        continue;
                    }

                    return DoExecuteVrPathRegWith(vrPathReg, driverPath, parameter);
                }

                return false;
            }

            /// <summary>
            /// Returns the LocalAppData folder, or null when the variable is unset, blank, or names
            /// a folder that does not exist. Callers treat null as "no openvrpaths file".
            /// </summary>
            private static DirectoryInfo GetAppDataPath()
            {
                var appDataPathStr = Environment.GetEnvironmentVariable("LocalAppData");
                if (string.IsNullOrWhiteSpace(appDataPathStr))
                {
                    return null;
                }

                var appDataPath = new DirectoryInfo(appDataPathStr);
                return appDataPath.Exists ? appDataPath : null;
            }

            /// <summary>
            /// Returns a FileInfo only if the combined path exists at this moment, otherwise null,
            /// so a null runtime folder or a missing file both give null. For example,
            /// bin\win64\vrserver.exe under the SteamVR folder.
            /// </summary>
            private static FileInfo GetComponentPath(DirectoryInfo runtimePath, string relativePath)
            {
                if (runtimePath == null)
                {
                    return null;
                }

                var componentPath = new FileInfo(Path.Combine(runtimePath.FullName, relativePath));
                return componentPath.Exists ? componentPath : null;
            }

            /// <summary>
            /// Blocking twin of GetExternalDriverListInPlatformAsync, with the same file, filters
            /// and keep-what-was-read-on-error behaviour.
            /// </summary>
            internal static List<SteamVRDriverInfo> GetExternalDriverListInPlatform()
            {
                var result = new List<SteamVRDriverInfo>();
                var appDataPath = GetAppDataPath();
                if (appDataPath == null)
                {
                    return result;
                }

                var openVrPathsPath = Path.Combine(appDataPath.FullName, "openvr", "openvrpaths.vrpath");
                if (!File.Exists(openVrPathsPath))
                {
                    return result;
                }

                try
                {
                    using (var sr = File.OpenText(openVrPathsPath))
                    {
                        var json = sr.ReadToEnd();
                        var jsonObject = JsonFactory.GetInstance().GetJsonObject(json);
                        var externalDrivers = jsonObject.ParseJsonArray("external_drivers");
                        var size = externalDrivers.Size();
                        for (var i = 0; i < size; ++i)
                        {
                            var externalDriverPathStr = externalDrivers.ParseString(i);
                            if (string.IsNullOrWhiteSpace(externalDriverPathStr))
                            {
                                continue;
                            }

                            var externalDriverPath = new DirectoryInfo(externalDriverPathStr);
                            if (!externalDriverPath.Exists)
                            {
                                continue;
                            }

                            var externalDriver = new SteamVRDriverInfo
                            {
                                Name = SteamVRManager.ParseExternalDriverName(
                                    GetComponentPath(externalDriverPath, "driver.vrdrivermanifest")),
                                InstallPath = externalDriverPath
                            };
                            if (string.IsNullOrWhiteSpace(externalDriver.Name))
                            {
                                continue;
                            }

                            if (externalDriver.InstallPath == null)
                            {
                                continue;
                            }

                            result.Add(externalDriver);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(SteamVRManager))
                        .Error(@"Can not parse external driver list: " + e.Message);
                }

                return result;
            }

            /// <summary>
            /// Blocking twin of GetRuntimeFromAsync. It gives null unless the SteamVR folder exists
            /// and has a vrmonitor and a vrserver.
            /// </summary>
            private static SteamVRInfo GetRuntimeFrom(DirectoryInfo steamRuntimePath)
            {
                var runtimePath = GetRuntimeRootPathFromSteamPath(steamRuntimePath);
                if (runtimePath == null)
                {
                    return null;
                }

                var runtime = new SteamVRInfo
                {
                    InstallPath = runtimePath,
                    InstallVersion = SteamVRManager
                        .ParseVersion(GetComponentPath(runtimePath, Path.Combine("bin", "version.txt"))),
                    OpenVRAPI32Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win32", "openvr_api.dll")),
                    OpenVRAPI64Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win64", "openvr_api.dll")),
                    VRMonitor32Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win32", "vrmonitor.exe")),
                    VRMonitor64Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win64", "vrmonitor.exe")),
                    VRPathReg32Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win32", "vrpathreg.exe")),
                    VRPathReg64Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win64", "vrpathreg.exe")),
                    VRServer32Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win32", "vrserver.exe")),
                    VRServer64Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win64", "vrserver.exe")),
                    VRStartUp32Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win32", "vrstartup.exe")),
                    VRStartUp64Path = GetComponentPath(runtimePath,
                        Path.Combine("bin", "win64", "vrstartup.exe"))
                };
                if (runtime.VRMonitor32Path == null && runtime.VRMonitor64Path == null)
                {
                    return null;
                }

                if (runtime.VRServer32Path == null && runtime.VRServer64Path == null)
                {
                    return null;
                }

                return runtime;
            }

            /// <summary>
            /// Blocking twin of GetRuntimeListFromCurrentOpenVRPathsAsync. Entries of "runtime" are
            /// used as SteamVR folders as given.
            /// </summary>
            private static List<SteamVRInfo> GetRuntimeListFromCurrentOpenVRPaths()
            {
                var result = new List<SteamVRInfo>();
                var appDataPath = GetAppDataPath();
                if (appDataPath == null)
                {
                    return result;
                }

                var openVrPathsPath = Path.Combine(appDataPath.FullName, "openvr", "openvrpaths.vrpath");
                if (!File.Exists(openVrPathsPath))
                {
                    return result;
                }

                try
                {
                    using (var sr = File.OpenText(openVrPathsPath))
                    {
                        var json = sr.ReadToEnd();
                        var jsonObject = JsonFactory.GetInstance().GetJsonObject(json);
                        var runtime = jsonObject.ParseJsonArray("runtime");
                        var size = runtime.Size();
                        for (var i = 0; i < size; ++i)
                        {
                            var runtimePathStr = runtime.ParseString(i);
                            if (string.IsNullOrWhiteSpace(runtimePathStr))
                            {
                                continue;
                            }

                            var runtimePath = new DirectoryInfo(runtimePathStr);
                            if (!runtimePath.Exists)
                            {
                                continue;
                            }

                            var steamVR = new SteamVRInfo
                            {
                                InstallPath = runtimePath,
                                InstallVersion = SteamVRManager
                                    .ParseVersion(GetComponentPath(runtimePath,
                                        Path.Combine("bin", "version.txt"))),
                                OpenVRAPI32Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win32", "openvr_api.dll")),
                                OpenVRAPI64Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win64", "openvr_api.dll")),
                                VRMonitor32Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win32", "vrmonitor.exe")),
                                VRMonitor64Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win64", "vrmonitor.exe")),
                                VRPathReg32Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win32", "vrpathreg.exe")),
                                VRPathReg64Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win64", "vrpathreg.exe")),
                                VRServer32Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win32", "vrserver.exe")),
                                VRServer64Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win64", "vrserver.exe")),
                                VRStartUp32Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win32", "vrstartup.exe")),
                                VRStartUp64Path = GetComponentPath(runtimePath,
                                    Path.Combine("bin", "win64", "vrstartup.exe"))
                            };
                            if (steamVR.VRMonitor32Path == null && steamVR.VRMonitor64Path == null)
                            {
                                continue;
                            }

                            if (steamVR.VRServer32Path == null && steamVR.VRServer64Path == null)
                            {
                                continue;
                            }

                            result.Add(steamVR);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(SteamVRManager))
                        .Error(@"Can not parse SteamVR package version: " + e.Message);
                }

                return result;
            }

            /// <summary>
            /// Blocking twin of GetRuntimeListFromSteamAsync. It keeps only Steam roots that
            /// contain a valid SteamVR folder.
            /// </summary>
            private static List<SteamVRInfo> GetRuntimeListFromSteam()
            {
                var result = new List<SteamVRInfo>();
                var steamRuntimeList = SteamManager.GetRuntimeList();
                foreach (var steam in steamRuntimeList)
                {
                    var steamVR = GetRuntimeFrom(steam.InstallPath);
                    if (steamVR != null)
                    {
                        result.Add(steamVR);
                    }
                }

                return result;
            }

            /// <summary>
            /// Blocking twin of GetRuntimeListInPlatformAsync. Steam records go first, and
            /// duplicates by exact FullName are dropped.
            /// </summary>
            internal static List<SteamVRInfo> GetRuntimeListInPlatform()
            {
                var runtimeList = GetRuntimeListFromSteam();
                runtimeList.AddRange(GetRuntimeListFromCurrentOpenVRPaths());
                var result = new List<SteamVRInfo>();
                var set = new HashSet<string>();
                foreach (var runtime in runtimeList)
                {
                    var path = runtime.InstallPath.FullName;
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        continue;
                    }

                    if (set.Contains(path))
                    {
                        continue;
                    }

                    result.Add(runtime);
                    set.Add(path);
                }

                return result;
            }

            /// <summary>
            /// Appends steamapps\common\SteamVR to a Steam root. For example, D:\Games\Steam
            /// becomes D:\Games\Steam\steamapps\common\SteamVR. It returns null when either folder
            /// does not exist.
            /// </summary>
            private static DirectoryInfo GetRuntimeRootPathFromSteamPath(
                DirectoryInfo steamRuntimePath)
            {
                if (steamRuntimePath == null || !steamRuntimePath.Exists)
                {
                    return null;
                }

                var steamVRPath = new DirectoryInfo(Path.Combine(steamRuntimePath.FullName,
                    "steamapps", "common", "SteamVR"));
                return steamVRPath.Exists ? steamVRPath : null;
            }

            /// <summary>
            /// Derives a process name from the record's vrmonitor file, 32-bit first and then
            /// 64-bit, and reports whether any process of that name exists. A null record, or one
            /// with neither file, gives false.
            /// </summary>
            internal static bool IsVRMonitorRunningInPlatform(SteamVRInfo steamVrInfo)
            {
                if (steamVrInfo == null)
                {
                    return false;
                }

                var vrMonitorExecutableName = steamVrInfo.VRMonitor32Path?.Name;
                if (string.IsNullOrWhiteSpace(vrMonitorExecutableName))
                {
                    vrMonitorExecutableName = steamVrInfo.VRMonitor64Path?.Name;
                }

                if (string.IsNullOrWhiteSpace(vrMonitorExecutableName))
                {
                    return false;
                }

                // Process.GetProcessesByName takes names without an extension, so "vrmonitor.exe"
                // becomes "vrmonitor". The names built by GetComponentPath end in lowercase
                // ".exe", which this case-sensitive check matches.
                if (vrMonitorExecutableName.EndsWith(".exe"))
                {
                    vrMonitorExecutableName = vrMonitorExecutableName.Substring(0,
                        vrMonitorExecutableName.Length - ".exe".Length);
                }

                var vrMonitorProcesses = Process.GetProcessesByName(vrMonitorExecutableName);
                return vrMonitorProcesses.Length != 0;
            }

            /// <summary>
            /// Same name-based check as IsVRMonitorRunningInPlatform, applied to the vrserver
            /// files.
            /// </summary>
            internal static bool IsVRServerRunningInPlatform(SteamVRInfo steamVrInfo)
            {
                if (steamVrInfo == null)
                {
                    return false;
                }

                var vrServerExecutableName = steamVrInfo.VRServer32Path?.Name;
                if (string.IsNullOrWhiteSpace(vrServerExecutableName))
                {
                    vrServerExecutableName = steamVrInfo.VRServer64Path?.Name;
                }

                if (string.IsNullOrWhiteSpace(vrServerExecutableName))
                {
                    return false;
                }

                if (vrServerExecutableName.EndsWith(".exe"))
                {
                    vrServerExecutableName = vrServerExecutableName.Substring(0,
                        vrServerExecutableName.Length - ".exe".Length);
                }

                var vrServerProcesses = Process.GetProcessesByName(vrServerExecutableName);
                return vrServerProcesses.Length != 0;
            }

            /// <summary>
            /// Closes every process whose name matches the record's vrmonitor file. A null record
            /// or a missing name returns true because there is nothing to stop. With no matching
            /// processes the result is also true.
            /// </summary>
            internal static bool KillVRMonitorInPlatform(SteamVRInfo steamVrInfo)
            {
                if (steamVrInfo == null)
                {
                    return true;
                }

                var vrMonitorExecutableName = steamVrInfo.VRMonitor32Path?.Name;
                if (string.IsNullOrWhiteSpace(vrMonitorExecutableName))
                {
                    vrMonitorExecutableName = steamVrInfo.VRMonitor64Path?.Name;
                }

                if (string.IsNullOrWhiteSpace(vrMonitorExecutableName))
                {
                    return true;
                }

                if (vrMonitorExecutableName.EndsWith(".exe"))
                {
                    vrMonitorExecutableName = vrMonitorExecutableName.Substring(0,
                        vrMonitorExecutableName.Length - ".exe".Length);
                }

                var vrMonitorProcesses = Process.GetProcessesByName(vrMonitorExecutableName);
                var result = true;
                foreach (var vrMonitorProcess in vrMonitorProcesses)
                {
                    try
                    {
                        // The close request's return value is ignored, and Kill follows straight
                        // away. Each process is then given up to 5000 ms to exit.
                        vrMonitorProcess.CloseMainWindow();
                        vrMonitorProcess.Kill();
                        vrMonitorProcess.WaitForExit(5000);
                    }
                    catch (Exception e)
                    {
                        // One failure marks the result false, but the loop continues with the
                        // remaining processes. The finally block disposes each Process either way.
                        result = false;
                        Logger.GetInstance(typeof(SteamVRManager))
                            .Error(@"Can not kill VRMonitor process: " + e.Message);
                    }
                    finally
                    {
                        vrMonitorProcess.Dispose();
                    }
                }

                return result;
            }

            internal static bool RemoveExternalDriverInPlatform(
                DirectoryInfo driverPath)
            {
                // Blocking twin of RemoveExternalDriverInPlatformAsync. It runs vrpathreg with
                // "removedriver" for the first runtime that has the tool.
                return ExecuteVrPathRegWith(driverPath, "removedriver");
            }
        }
    }
}
